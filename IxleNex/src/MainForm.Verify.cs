using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 /// <summary>
 /// Self-check of the testing workflow: a typed value reaches its draft through the Autosave timer
 /// and comes back after leaving the page; a saved asset is selected and listed and its draft is
 /// gone; a retest adds a second record to its history.
 /// </summary>
 internal void VerifyWorkflow(){
  var page=Page;SelectedAsset=null;Navigate("Testing");var key=DraftKey;var typed="Autosave QA "+DateTime.Now.Ticks;Inputs["description"].Text=typed;
  var watch=Stopwatch.StartNew();while(JsonHelper.S(JsonHelper.Get(JsonHelper.Get(JsonHelper.Get(Api.Request("/api/state",null),"drafts"),key),"values"),"description")!=typed){if(watch.ElapsedMilliseconds>5000)throw new Exception("Autosave did not store the draft");Application.DoEvents();System.Threading.Thread.Sleep(25);}
  Navigate("Dashboard");Navigate("Testing");if(Value("description")!=typed)throw new Exception("Autosaved draft was not restored");
  SetResult("PASS");SaveTest(false,false);var id=JsonHelper.S(SelectedAsset,"id");
  if(id==""||!Assets().Any(a=>JsonHelper.S(a,"id")==id)||JsonHelper.Get(JsonHelper.Get(State,"drafts"),key)!=null)throw new Exception("Asset save failed");
  int count=Assets().Count,before=Api.History(id).Count();
  Retest(false);if(JsonHelper.S(SelectedAsset,"id")!=id||Value("result")!="")throw new Exception("Retest did not open the saved asset");
  SetResult("PASS");SaveTest(false,false);if(Assets().Count!=count||Api.History(id).Count()!=before+1)throw new Exception("Retest did not add a record to the history");
  SelectedAsset=null;Navigate(page);
 }
 /// <summary>
 /// Self-check of the invoice editor (lines, pricing, the save button) and of the layout at 1080,
 /// 1320 and 1920 px: the top bar stays at most 130 px and no action button is cut off.
 /// </summary>
 internal void VerifyInvoiceAndLayout(){
  var page=Page;var width=Width;NewInvoice();
  if(string.Join(",",ActiveGrid.Columns.Cast<DataGridViewColumn>().Select(c=>c.Name))!="description,qty,price"||ActiveGrid.Rows.Cast<DataGridViewRow>().Count(r=>!r.IsNewRow)!=Assets().Count||!Actions.Controls.OfType<Button>().Any(b=>b.Text=="Save invoice  Ctrl+S")||!Inputs.ContainsKey("unitPrice")||!Inputs.ContainsKey("fixedPrice"))throw new Exception("Invoice editor incomplete");
  foreach(var w in new[]{1080,1320,1920})foreach(var p in new[]{"Invoices","Testing","Fire Safety","Asset Register","Companies"}){
   Width=w;if(p=="Invoices")NewInvoice();else Navigate(p);Application.DoEvents();
   if(Side.Height>130)throw new Exception("Navigation header has excess empty space at "+w+" px");
   var cut=Actions.Controls.OfType<Button>().FirstOrDefault(b=>b.Visible&&(b.Right>Actions.ClientSize.Width||b.Bottom>Actions.ClientSize.Height));if(cut!=null)throw new Exception("Action button cut off at "+w+" px on "+p+": "+cut.Text);
  }
  ClearDraft();Width=width;Navigate(page);
 }
}
}
