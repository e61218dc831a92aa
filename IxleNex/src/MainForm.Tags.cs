/*
 * Builds the tag page and the saved-drafts page, and reopens a chosen draft. The tag page reads
 * the tag design, session printer and saved templates from State, and its buttons open the
 * designer, choose a printer or print a test tag. The drafts page lists every stored draft, newest
 * first, and passes the selected key to OpenDraft. OpenDraft switches company and site when the
 * draft belongs to another file, then picks the form to open from the key's prefix. Most buttons
 * end by navigating to a page, so the view is rebuilt after they act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 /// <summary>The tag page: the current design, the session printer and the saved designs. The designer opens only on request.</summary>
 void TagSettings(){
  // When the stored design has no elements key, the page describes TagDesigner.Defaults() instead;
  // missing numbers read as 50 × 30 mm and one copy.
  Title.Text="Tag design and printing";var d=JsonHelper.Obj(JsonHelper.Get(State,"tagDesign"));if(!d.ContainsKey("elements"))d=TagDesigner.Defaults();
  Heading("Current tag design");Note(JsonHelper.N(d,"width",50)+" × "+JsonHelper.N(d,"height",30)+" mm · "+JsonHelper.N(d,"copies",1)+" "+(JsonHelper.N(d,"copies",1)==1?"copy":"copies")+" · rotation "+JsonHelper.N(d,"rotation")+"° · "+JsonHelper.Rows(JsonHelper.Get(d,"elements")).Count+" elements");
  // An empty printer reads as none chosen. A named printer gets the "not installed" suffix unless
  // it is a physical printer that is also in the installed list.
  var printer=JsonHelper.S(JsonHelper.Get(State,"printSession"),"printer");Heading("Label printer");Note(printer==""?"No label printer chosen for this session. Ctrl+P asks for one first.":"Session printer: "+printer+(TagDesigner.IsPhysicalPrinter(printer)&&TagDesigner.PhysicalPrinters().Contains(printer)?"":" (not installed on this computer)"));
  var names=JsonHelper.Obj(JsonHelper.Get(State,"tagTemplates")).Keys.ToList();Heading("Saved designs");Note(names.Count==0?"No saved designs yet. Use Save named design in the tag designer.":string.Join(" · ",names));
  // The designer is modal; State is refreshed after it closes, so the rebuilt page reads the
  // design as it stands after the dialog.
  Actions.Controls.Add(Button("Open tag designer",()=>{using(var t=new TagDesigner(this,SelectedAsset,false))t.ShowDialog(this);RefreshState();Navigate("Tag Designer");}));
  Actions.Controls.Add(Button("Choose label printer",()=>{ChooseTagPrinter();Navigate("Tag Designer");}));
  Actions.Controls.Add(Button("Session setup",()=>{SessionSetup();Navigate("Tag Designer");}));
  // When the session printer is not a physical printer, the user is asked to choose one, and
  // nothing prints if the printer is still empty afterwards. The TagDesigner is built with no
  // asset and the third argument true, and PrintDirect sends to the printer without the dialog
  // being shown.
  Actions.Controls.Add(Button("Test print",()=>{var p=JsonHelper.S(JsonHelper.Get(State,"printSession"),"printer");if(!TagDesigner.IsPhysicalPrinter(p)){ChooseTagPrinter();p=JsonHelper.S(JsonHelper.Get(State,"printSession"),"printer");if(p=="")return;}using(var t=new TagDesigner(this,null,true))t.PrintDirect(p);Status.Text="Test tag sent to "+p;}));
 }
 /// <summary>Every stored draft with its page, company, site and time; Open resumes it where it was made.</summary>
 void Drafts(){
  // RefreshState runs first, so drafts stored since the last load appear in the list.
  RefreshState();Title.Text="Saved drafts";Note("Unfinished work is kept on this PC as you type. Open a draft to carry on where you left it.");
  var grid=Grid(new[]{"Draft","Page","Company","Site","Saved"},false,420);var drafts=JsonHelper.Obj(JsonHelper.Get(State,"drafts"));
  // Drafts are ordered by savedAt compared as text. The Draft column takes the first non-blank of
  // a fixed list of value fields, cut to its first line, and falls back to the key. Company and
  // site names are found by id and stay empty when no row matches. Each row's Tag holds the draft
  // key.
  foreach(var kv in drafts.OrderByDescending(x=>JsonHelper.S(x.Value,"savedAt"))){var v=JsonHelper.Get(kv.Value,"values");var what=new[]{"description","title","contactName","number","notes","scope","business"}.Select(k=>JsonHelper.S(v,k)).FirstOrDefault(x=>x.Trim()!="")??"";var company=JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(c=>JsonHelper.S(c,"id")==JsonHelper.S(kv.Value,"company_id"));var site=JsonHelper.Rows(JsonHelper.Get(State,"sites")).FirstOrDefault(s=>JsonHelper.S(s,"id")==JsonHelper.S(kv.Value,"site_id"));int i=grid.Rows.Add(what==""?kv.Key:what.Split('\n')[0],JsonHelper.S(kv.Value,"page"),JsonHelper.S(company,"name"),JsonHelper.S(site,"name"),JsonHelper.S(kv.Value,"savedAt"));grid.Rows[i].Tag=kv.Key;}
  // Reads the key from the current row's Tag, and throws a message for the user when no row is
  // current.
  Func<string> key=()=>{if(grid.CurrentRow==null)throw new Exception("Select a draft.");return (string)grid.CurrentRow.Tag;};
  Actions.Controls.Add(Button("Open draft",()=>OpenDraft(key())));
  // Storing a null draft removes it, as the tests show; the entry is also removed from the local
  // State dictionary before the page is rebuilt.
  Actions.Controls.Add(Button("Delete draft",()=>{var k=key();Api.Setting("draft",JsonHelper.D("key",k,"draft",null));JsonHelper.Obj(JsonHelper.Get(State,"drafts")).Remove(k);Navigate("Saved Drafts");Status.Text="Draft deleted.";}));
 }
 /// <summary>Reopens a draft on its own company and site, on the page that made it.</summary>
 void OpenDraft(string key){
  // A key that is no longer in State means the draft was deleted or cleared, so opening it fails
  // with a message.
  var d=JsonHelper.Get(JsonHelper.Get(State,"drafts"),key);if(d==null)throw new Exception("That draft no longer exists.");
  // The tag designer's draft reopens the designer on the selected asset instead of a page.
  if(key=="native-tagdesigner"){using(var t=new TagDesigner(this,SelectedAsset,false))t.ShowDialog(this);RefreshState();Navigate("Tag Designer");return;}
  // The id is everything after the first colon: "native-job:42" gives "42", and a key without a
  // colon gives an empty id.
  string company=JsonHelper.S(d,"company_id"),site=JsonHelper.S(d,"site_id"),id=key.Contains(":")?key.Substring(key.IndexOf(':')+1):"";
  // The workspace switches only when the draft names a company and that company or the file's site
  // differs. With a site, ActivateCompany does the switch. Without one, the current page's draft
  // is saved, then only the company changes and the selected asset is cleared.
  if(company!=""&&(company!=WorkingCompany||site!=FileSite())){if(site!="")ActivateCompany(company,site);else{SaveDraft();WorkingCompany=company;SelectedAsset=null;}}
  // Looks up the row with the key's id in the named State table, giving null when none matches.
  Func<string,Dictionary<string,object>> find=t=>JsonHelper.Rows(JsonHelper.Get(State,t)).FirstOrDefault(r=>JsonHelper.S(r,"id")==id);
  // Test and fire drafts whose id starts "new-" have no asset yet, so the selection is cleared;
  // the others reselect their asset by id. A fire draft reopens the detailed form when its values
  // hold serviceLevel.
  if(key.StartsWith("native-test:")||key.StartsWith("native-fire:")){SelectedAsset=id.StartsWith("new-")?null:find("assets");if(key.StartsWith("native-fire:"))DetailedFire=JsonHelper.Get(JsonHelper.Get(d,"values"),"serviceLevel")!=null;Navigate(key.StartsWith("native-fire:")?"Fire Safety":"Testing");}
  else if(key.StartsWith("native-job:"))JobForm(id.StartsWith("new-")?null:find("jobs"));
  else if(key.StartsWith("native-quote")||key.StartsWith("native-enquiry"))QuoteEditor(key.StartsWith("native-enquiry"),key.Contains("-edit:")?find("crm"):null);
  else if(key.StartsWith("native-invoice-edit:"))InvoiceEditor(find("invoices"));
  else if(key.StartsWith("native-invoice"))NewInvoice();
  else Navigate(JsonHelper.S(d,"page")==""?"Dashboard":JsonHelper.S(d,"page"));
 }
}
}
