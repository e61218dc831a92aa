/*
 * Drives the asset register view and several small helpers of the main form. The asset view
 * filters its source list by due state, category, status and a search index, and shows the matches
 * 100 rows per page. For the current asset it fills a details text and loads test history in the
 * background, using a version counter to drop stale replies and a per-asset cache. The invoice,
 * billing and navigation helpers hold references to controls and to the owning form, and pass user
 * actions on to it. The billing panel loads billable work for a date range and copies the ticked
 * items and prices into a shared options object before closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxleNex {
  public partial class MainForm : Form {
    private sealed partial class AssetView {
      public void RefreshList() {
        // The filling flag stays set until layout resumes. This stops the selection events raised
        // by clearing and adding rows from calling show for each row; show runs once at the end
        // instead.
        filling=true; grid.SuspendLayout();
        try{
          grid.Rows.Clear(); string selected=Convert.ToString(status.SelectedItem), kind=Convert.ToString(category.SelectedItem), term=search.Text.Trim();
          // An asset is kept only if every test passes. With due set, Current assets drop out. The
          // category choice keeps or drops fire items. Passed and Failed compare the result. The
          // three due choices compare DueStatus. The search term must occur, ignoring case, in the
          // asset's searchIndex entry; an empty term matches because IndexOf of an empty string
          // returns 0.
          var filtered=source.Where(a=>!(due && Owner.DueStatus(a)=="Current") && !(kind=="Electrical" && Owner.IsFire(a)) && !(kind=="Fire Safety" && !Owner.IsFire(a)) && !(selected=="Passed"&&JsonHelper.S(a,"result")!="PASS") && !(selected=="Failed"&&JsonHelper.S(a,"result")!="FAIL") && !(new[]{"Overdue","Due today","Due soon"}.Contains(selected)&&Owner.DueStatus(a)!=selected) && searchIndex[JsonHelper.S(a,"id")].IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0).ToList();
          // Clamps the page so a shrinking result set never leaves the view past the end: 250
          // matches give a last index of 249/100 = 2, and 0 matches give 0.
          pageIndex=Math.Min(pageIndex,Math.Max(0,(filtered.Count-1)/100));
          // Each row's Tag holds the asset object itself, which GetCurrentAsset and LoadHistory
          // read back.
          foreach(var a in filtered.Skip(pageIndex*100).Take(100)){int j=grid.Rows.Add(JsonHelper.S(a,"number"),JsonHelper.S(a,"description"),JsonHelper.S(a,"location"),JsonHelper.S(a,"type"),Owner.ShortRegisterDate(JsonHelper.S(a,"date")),Owner.ShortRegisterDate(JsonHelper.S(a,"due")),JsonHelper.S(a,"result")); grid.Rows[j].Tag=a;}
          // Next stays enabled only while rows lie past this page: page index 1 with 250 matches
          // gives 200 < 250, so it is enabled; page index 2 gives 300, so it is disabled.
          count.Text = filtered.Count+" assets · page "+(pageIndex+1); previous.Enabled=pageIndex>0; next.Enabled=(pageIndex+1)*100<filtered.Count;
        }finally{grid.ResumeLayout(); filling=false;}
        show();
      }
      /// <summary>
      /// Stopping the timer cancels a pending delayed refresh. Resetting the page starts the new
      /// result set from its first page.
      /// </summary>
      public void OnSearchChanged(object sender, EventArgs e){searchDelay.Stop(); pageIndex=0; fill();}
      /// <summary>
      /// Incrementing historyVersion makes any history request still running discard its reply when
      /// it returns.
      /// </summary>
      public void ReleaseSearchTimer(){historyVersion++;searchDelay.Stop();searchDelay.Dispose();}
      public void OnPreviousPage(object sender, EventArgs e){pageIndex--;fill();}
      public void OnNextPage(object sender, EventArgs e){pageIndex++;fill();}
      /// <summary>
      /// Ignored while RefreshList is rebuilding rows.
      /// </summary>
      public void OnGridSelectionChanged(object sender, EventArgs e){if(!filling)show();}
      /// <summary>
      /// Restarting on every keystroke means the timer fires only after typing pauses.
      /// </summary>
      public void RestartSearchDelay(object sender, EventArgs e){searchDelay.Stop();searchDelay.Start();}
      public void OnStatusChanged(object sender, EventArgs e){pageIndex=0;fill();}
      public void OnCategoryChanged(object sender, EventArgs e){pageIndex=0;fill();}
      /// <summary>
      /// Throws with a message meant for the user when no row is current.
      /// </summary>
      public Dictionary<string,object> GetCurrentAsset(){if(grid.CurrentRow==null)throw new Exception("Select an asset first."); return JsonHelper.Obj(grid.CurrentRow.Tag);}
      public void ShowAssetDialog(){
        current(); var dialog=new Form{Text="Asset details and history",Width=800,Height=650,StartPosition=FormStartPosition.CenterParent,Font=Owner.Font};
        // The shared tabs control is lent to a temporary modal dialog. Afterwards it goes back
        // into the panel's second pane with its first tab reselected. It is removed before
        // Dispose, so disposing the dialog does not dispose it.
        try{dialog.Controls.Add(tabs);show();dialog.ShowDialog(Owner);dialog.Controls.Remove(tabs);panel.Panel2.Controls.Add(tabs);tabs.SelectedIndex=0;}finally{if(dialog!=null)dialog.Dispose();}
      }
      public void EditCurrentAsset(){Owner.OpenAssetForEdit(current());}
      /// <summary>
      /// Header clicks have RowIndex -1 and are ignored; edit runs through Owner.Safe.
      /// </summary>
      public void OnGridCellClick(object sender, DataGridViewCellEventArgs e){if(e.RowIndex>=0)Owner.Safe(edit);}
      public void QuoteCurrentAsset(){Owner.QuoteAssetDefect(current());}
      /// <summary>
      /// Fire items go to the Fire Safety page, all others to Testing.
      /// </summary>
      public void NavigateToCurrentAsset(){Owner.SelectedAsset=current();Owner.Navigate(Owner.IsFire(Owner.SelectedAsset)?"Fire Safety":"Testing");}
      public void PrintCurrentAsset(){Owner.SelectedAsset=current();Owner.DirectPrint();}
      public void DeleteCurrentAsset(){
        // When Owner.Quiet is set, the confirmation is skipped and the asset is archived at once.
        var asset=current(); if(!Owner.Quiet&&MessageBox.Show(Owner,"Move "+JsonHelper.S(asset,"number")+" to Deleted assets? History is retained.","Delete asset",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        // The asset is archived by id and the selection cleared. State is refreshed before
        // navigating to the current page again, so the page redraws without the asset.
        Owner.Api.Action("archiveAsset",JsonHelper.D("id",JsonHelper.Get(asset,"id"))); Owner.SelectedAsset=null; Owner.RefreshState(); Owner.Navigate(Owner.Page);
      }
      /// <summary>
      /// Fills the details text at once, then loads history only while the History tab is showing.
      /// The version captured here is compared after the await; a later call or ReleaseSearchTimer
      /// increments historyVersion, so older replies never overwrite newer text.
      /// </summary>
      async void LoadHistory(){
        historyVersion++; int version=historyVersion;
        if(grid.CurrentRow==null){details.Text="No asset selected";history.Text="";return;}
        var a=JsonHelper.Obj(grid.CurrentRow.Tag); var td=JsonHelper.Get(a,"test_details"); var ft=JsonHelper.Get(td,"fire");
        string intro=JsonHelper.S(a,"number")+"\r\n"+JsonHelper.S(a,"description")+"\r\n\r\nSite: "+JsonHelper.S(a,"site")+"\r\nLocation: "+JsonHelper.S(a,"location")+"\r\nType: "+JsonHelper.S(a,"type");
        // Manufacturer, model and serial come from test_details, falling back to its fire
        // sub-object when the first value is empty.
        foreach(var k in new[]{"manufacturer","model","serial"}) intro+="\r\n"+k+": "+(JsonHelper.S(td,k)==""?JsonHelper.S(ft,k):JsonHelper.S(td,k));
        details.Text=intro+"\r\n\r\nResult: "+JsonHelper.S(a,"result")+"\r\nTested: "+JsonHelper.S(a,"date")+"\r\nNext due: "+JsonHelper.S(a,"due")+"\r\n\r\n"+JsonHelper.S(td,"notes");
        if(tabs.SelectedTab!=historyTab){history.Text="Select History to load previous tests.";return;}
        string id=JsonHelper.S(a,"id"), text;
        // A cached entry is shown without a request. Only successful loads are cached, so a failed
        // load is retried next time.
        if(historyCache.TryGetValue(id,out text)){history.Text=text;return;}
        history.Text="Loading history…";
        try{
          // The API call runs on a pool thread. The code after the await resumes on the UI
          // thread's synchronization context, so it may update controls.
          var records=await Task.Run(()=>Owner.Api.History(id));
          // Stops if the control was disposed or another load started while waiting.
          if(history.IsDisposed||version!=historyVersion)return;
          text=string.Join("\r\n\r\n",records.Select(x=>JsonHelper.S(x,"date")+"  "+JsonHelper.S(x,"result")+"\r\nDue: "+JsonHelper.S(x,"due")+"\r\n"+JsonHelper.S(JsonHelper.Get(x,"details"),"notes")).ToArray());
          historyCache[id]=text;
          // An empty result is cached too, so an asset with no tests shows the placeholder without
          // another call.
          history.Text=text==""?"No test history":text;
        }catch(Exception ex){if(!history.IsDisposed&&version==historyVersion)history.Text="History unavailable. Select the asset again to retry.\r\n"+ex.Message;}
      }
    }
    private sealed class JobInvoiceActions {
      public DataGridView grid; public Func<Dictionary<string,object>> selected; public MainForm Owner; public Dictionary<string,object> job;
      /// <summary>
      /// Keeps invoices whose details.billingSource.job_id equals this job's id.
      /// </summary>
      public bool MatchesJob(Dictionary<string,object> i){return JsonHelper.S(JsonHelper.Get(JsonHelper.Get(i,"details"),"billingSource"),"job_id")==JsonHelper.S(job,"id");}
      public Dictionary<string,object> GetCurrentInvoice(){if(grid.CurrentRow==null)throw new Exception("Select an invoice."); return JsonHelper.Obj(grid.CurrentRow.Tag);}
      public void InvoiceCompletedWork(){Owner.CompletedWorkInvoice(job,false);}
      public void EditInvoice(){Owner.InvoiceEditor(selected());}
      /// <summary>
      /// Asks Owner.Download for the invoice PDF and names the file after the invoice number.
      /// </summary>
      public void DownloadInvoicePdf(){var i=selected();Owner.Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(i,"id"),JsonHelper.S(i,"number")+".pdf");}
      public void EmailInvoice(){Owner.EmailInvoice(selected());}
    }
    /// <summary>
    /// Shared by the dialog host and the selection panel. The panel writes the chosen items, prices
    /// and dates here before closing the dialog with OK.
    /// </summary>
    private sealed class BillingOptions {
      public List<Dictionary<string,object>> chosen; public decimal unit, callout, minimum, fixedPrice; public bool useFixed; public string start, end; public MainForm Owner; public bool keepEditor;
    }
    private sealed class BillingDialogHost {
      public BillingOptions Options; public Form Dialog;
      public void CancelDialog(){Dialog.DialogResult=DialogResult.Cancel;}
    }
    private sealed class BillingSelectionPanel {
      public BillingDialogHost Host; public BillingOptions Options;
      public DateTimePicker from, to; public CheckedListBox list; public Label info; public List<Dictionary<string,object>> available;
      public FlowLayoutPanel prices; public NumericUpDown rate, attendance, min; public CheckBox fixedCheck; public NumericUpDown fixedAmount; public FlowLayoutPanel buttons;
      /// <summary>
      /// Stores the dates as yyyy-MM-dd strings, then asks the API for billable work in that range
      /// for the working company and site. The draft's invoice_id is sent only when keepEditor is
      /// set, otherwise null. Every returned item is added already ticked.
      /// </summary>
      public void LoadBillableWork(){
        Options.start=from.Value.ToString("yyyy-MM-dd"); Options.end=to.Value.ToString("yyyy-MM-dd");
        var result=Options.Owner.Api.Action("billableWork",JsonHelper.D("company_id",Options.Owner.WorkingCompany,"site_id",Options.Owner.FileSite(),"from",Options.start,"to",Options.end,"invoice_id",Options.keepEditor?JsonHelper.Get(Options.Owner.ExtraDraft,"invoice_id"):null));
        available=JsonHelper.Rows(JsonHelper.Get(result,"records")); list.Items.Clear();
        foreach(var r in available) list.Items.Add(new Choice(JsonHelper.S(r,"test_id"),JsonHelper.S(r,"date")+"  |  "+JsonHelper.S(r,"number")+"  |  "+JsonHelper.S(r,"description")+"  |  "+JsonHelper.S(r,"result")),true);
        info.Text=available.Count+" billable items / "+JsonHelper.S(result,"alreadyBilled")+" already linked to invoices. Untick items you do not want to charge.";
      }
      /// <summary>
      /// Clearing the list forces a reload after a date change, so ticks never refer to work from
      /// the old range.
      /// </summary>
      public void OnFromChanged(object sender, EventArgs e){list.Items.Clear();info.Text="Dates changed - load completed tests again.";}
      public void OnToChanged(object sender, EventArgs e){list.Items.Clear();info.Text="Dates changed - load completed tests again.";}
      public NumericUpDown AddPriceField(string label){
        prices.Controls.Add(new Label{Text=label,AutoSize=true,Padding=new Padding(0,7,0,0)});
        // Each field accepts 0 to 1,000,000 with two decimals; the label and field are added to
        // the prices panel in that order.
        var field=new NumericUpDown{Maximum=1000000,DecimalPlaces=2,Width=90}; prices.Controls.Add(field); return field;
      }
      public void ConfirmSelection(){
        // With nothing ticked this throws before any price is copied, so the dialog result stays
        // unset and the dialog stays open.
        Options.chosen=available.Where(IsChecked).ToList(); if(Options.chosen.Count==0)throw new Exception("Select at least one completed test.");
        Options.unit=rate.Value; Options.callout=attendance.Value; Options.minimum=min.Value; Options.useFixed=fixedCheck.Checked; Options.fixedPrice=fixedAmount.Value;
        Host.Dialog.DialogResult=DialogResult.OK;
      }
      public void CaptureReviewAndConfirm(object sender, EventArgs e){
        rate.Value=5;
        using(var shot=new Bitmap(Host.Dialog.Width,Host.Dialog.Height)){Host.Dialog.DrawToBitmap(shot,new Rectangle(0,0,Host.Dialog.Width,Host.Dialog.Height));shot.Save(Path.Combine(Options.Owner.Api.DataPath,"billing-review-qa.png"));}
        buttons.Controls.OfType<Button>().First().PerformClick();
      }
      /// <summary>
      /// Compares by test_id against the checked Choice items, not by list position.
      /// </summary>
      public bool IsChecked(Dictionary<string,object> r){return list.CheckedItems.Cast<Choice>().Any(c=>c.Id==JsonHelper.S(r,"test_id"));}
    }
    private sealed class NavigationFitter {
      public FlowLayoutPanel nav; public Action fitNavigation; public MainForm Owner;
      /// <summary>
      /// Simulates flow wrapping to count rows. A control starts a new row when it would pass the
      /// usable width, unless it is first on its row. Example: width 300 and three controls each
      /// 120 wide with margins give 120, 240, then 360 &gt; 300, so two rows. The height is rows
      /// times the tallest control plus paddings. Usable widths below 100 leave the height
      /// unchanged.
      /// </summary>
      public void FitNavigationHeight(){
        int width=nav.ClientSize.Width-nav.Padding.Horizontal; if(width<100)return;
        int rows=1, used=0, tallest=0;
        foreach(Control c in nav.Controls){int w=c.Width+c.Margin.Horizontal; if(used>0&&used+w>width){rows++;used=0;} used+=w; tallest=Math.Max(tallest,c.Height+c.Margin.Vertical);}
        int height=rows*tallest+Owner.Side.Padding.Vertical+nav.Padding.Vertical; if(Owner.Side.Height!=height)Owner.Side.Height=height;
      }
      /// <summary>
      /// Both events call the fitNavigation delegate, not FitNavigationHeight directly.
      /// </summary>
      public void OnNavResized(object sender, EventArgs e){fitNavigation();}
      public void OnNavLayoutChanged(object sender, EventArgs e){fitNavigation();}
    }
    private sealed class NavGroupState {
      public NavigationFitter Navigation; public string[] Segments;
      /// <summary>
      /// Navigates to the second segment, so Segments needs at least two entries.
      /// </summary>
      public void NavigateToSegment(){Navigation.Owner.Navigate(Segments[1]);}
    }
    private sealed class ColumnHolder {
      public FlowLayoutPanel col;
      /// <summary>
      /// Gives every child the column width less 54, never below 250. Panels tagged field give
      /// their inner controls 8 less. Example: a client width of 400 gives 346 and 338.
      /// ResumeLayout(false) skips an immediate layout pass.
      /// </summary>
      public void OnColumnResize(object sender, EventArgs e){
        col.SuspendLayout();
        try{
          int width=Math.Max(250,col.ClientSize.Width-54);
          foreach(Control c in col.Controls){c.Width=width; var field=c as FlowLayoutPanel; if(field!=null&&Convert.ToString(field.Tag)=="field"){foreach(Control inner in field.Controls)inner.Width=width-8;}}
        }finally{col.ResumeLayout(false);}
      }
    }
    private sealed class ChildControlFilter {
      public Control control;
      /// <summary>
      /// Matches only entries whose control sits directly inside control; deeper descendants do not
      /// match.
      /// </summary>
      public bool IsChildOfControl(KeyValuePair<string,Control> x){return x.Value.Parent==control;}
    }
  }
}
