/*
 * Holds one shared static map from string names to integer counts.
 */
using System.Collections.Generic;

internal class MetricRegistry {
    internal static Dictionary<string, int> NameToCount;
}
