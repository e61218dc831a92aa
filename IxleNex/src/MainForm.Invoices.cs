/*
 * Lists the working site's invoices, edits new or saved invoices, prices their lines, saves them,
 * and produces PDFs and email drafts. A job hands a target to Invoices through invoiceTarget.
 * Invoices consumes it: a company opens a new invoice filled from completed work, and anything
 * else filters the list. Editor state travels in DraftKey and ExtraDraft. NewInvoice and
 * InvoiceEditor set these before InvoiceForm builds the fields, and SaveInvoice later reads
 * invoice_id, site_id and billingSource from ExtraDraft. Emails are built as raw MIME and saved as
 * .eml drafts rather than sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 /// <summary>Set by a job before it opens Invoices: a company, site and service period to bill, or a keyword to list.</summary>
 Dictionary<string,string> invoiceTarget;
 /// <summary>
 /// The working site's invoices (every invoice without a working company). A job's target opens a
 /// new service-report invoice of its completed work for the period; a keyword filters the list.
 /// </summary>
 void Invoices(){
  // The target is cleared as soon as it is read, so it acts once and a later return to Invoices
  // shows the plain list.
  var target=invoiceTarget;invoiceTarget=null;string keyword;
  // A target with company_id must also carry site_id, date_from and date_to, or the dictionary
  // indexer throws; completed work is requested for that period with the same flag the editor's
  // own button uses.
  if(target!=null&&target.ContainsKey("company_id")){ActivateCompany(target["company_id"],target["site_id"]);NewInvoice();Inputs["notes"].Text="Service report "+target["date_from"]+" to "+target["date_to"];CompletedWorkInvoice(JsonHelper.D("details",JsonHelper.D("from",target["date_from"],"to",target["date_to"])),true);return;}
  // A missing keyword becomes empty, which shows every invoice; it is lower-cased to match the
  // lower-cased records below.
  target=target??new Dictionary<string,string>();target.TryGetValue("keyword",out keyword);keyword=(keyword??"").ToLowerInvariant();
  Title.Text="Invoices";if(keyword!="")Note("Showing invoices that mention \""+keyword+"\".");
  var grid=Grid(new[]{"Number","Date","Due","Total","Paid"},false,420);
  // With no working company every invoice is listed; otherwise both the company and
  // details.site_id must match the open site. The keyword is searched in the whole serialized
  // record, key names included. Totals are stored in cents, so 12345 shows as 123.45; the newest
  // id comes first and each row's Tag keeps its record.
  foreach(var i in JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Where(x=>(WorkingCompany==""||JsonHelper.S(x,"company_id")==WorkingCompany&&JsonHelper.S(JsonHelper.Get(x,"details"),"site_id")==FileSite())&&(keyword==""||JsonHelper.Json.Serialize(x).ToLowerInvariant().Contains(keyword))).OrderByDescending(x=>JsonHelper.N(x,"id"))){int n=grid.Rows.Add(JsonHelper.S(i,"number"),JsonHelper.S(i,"date"),JsonHelper.S(i,"due"),(JsonHelper.N(JsonHelper.Get(i,"details"),"total")/100.0).ToString("F2"),JsonHelper.S(i,"paid")=="1"?"Paid":"Unpaid");grid.Rows[n].Tag=i;}
  // Every action that needs a row goes through this, so an empty selection raises one consistent
  // message.
  Func<Dictionary<string,object>> selected=()=>{if(grid.CurrentRow==null)throw new Exception("Select an invoice.");return (Dictionary<string,object>)grid.CurrentRow.Tag;};
  // Without an open site the customer is chosen first.
  Actions.Controls.Add(Button("New invoice",()=>{if(FileSite()=="")ChooseInvoiceCustomer();else NewInvoice();}));
  Actions.Controls.Add(Button("View / edit",()=>InvoiceEditor(selected())));
  Actions.Controls.Add(Button("Invoice completed work",()=>CompletedWorkInvoice(null,false)));
  Actions.Controls.Add(Button("Invoice PDF",()=>{var i=selected();Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(i,"id"),JsonHelper.S(i,"number")+".pdf");}));
  Actions.Controls.Add(Button("Email invoice",()=>EmailInvoice(selected())));
  // The opposite of the current flag is sent ("1" means paid); the wording uses the record
  // captured before the refresh, so an unpaid invoice reports "marked paid".
  Actions.Controls.Add(Button("Mark paid / unpaid",()=>{var i=selected();Api.Action("paid",JsonHelper.D("id",JsonHelper.Get(i,"id"),"paid",JsonHelper.S(i,"paid")!="1"));RefreshState();Navigate("Invoices");Status.Text=JsonHelper.S(i,"number")+(JsonHelper.S(i,"paid")!="1"?" marked paid.":" marked unpaid.");}));
  Actions.Controls.Add(Button("Revision history",()=>ShowInvoiceRevisions(selected())));
 }
 /// <summary>
 /// The current page's draft is saved before the view clears; an empty ExtraDraft has no
 /// invoice_id, so the save creates a new invoice.
 /// </summary>
 void NewInvoice(){SaveDraft();Page="Invoices";ClearView();Title.Text="New invoice";DraftKey="native-invoice:"+NewDraftScope();ExtraDraft=new Dictionary<string,object>();InvoiceForm(null);}
 /// <summary>Edits an invoice in place: same id and number; the save files a revision.</summary>
 void InvoiceEditor(Dictionary<string,object> invoice){if(invoice==null)throw new Exception("Select an invoice.");SaveDraft();Page="Invoices";ClearView();Title.Text="Invoice "+JsonHelper.S(invoice,"number");DraftKey="native-invoice-edit:"+JsonHelper.S(invoice,"id");var details=JsonHelper.Get(invoice,"details");ExtraDraft=JsonHelper.D("invoice_id",JsonHelper.Get(invoice,"id"),"site_id",JsonHelper.S(details,"site_id"),"billingSource",JsonHelper.Get(details,"billingSource"));InvoiceForm(invoice);}
 void InvoiceForm(Dictionary<string,object> invoice){
  var details=JsonHelper.Get(invoice,"details");
  var company=Select("company_id","Customer company",CompanyChoices(),invoice==null?WorkingCompany:JsonHelper.S(invoice,"company_id"));
  // New invoices default to today, due in 14 days, GST 10.
  Field("number","Invoice no.",JsonHelper.S(invoice,"number"));if(invoice==null)Note("Leave the number blank to use the next free number.");Field("date","Invoice date",invoice==null?Today():JsonHelper.S(invoice,"date"));Field("due","Due date",invoice==null?DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"):JsonHelper.S(invoice,"due"));Field("gst","GST %",invoice==null?"10":JsonHelper.S(details,"gst"));Field("notes","Notes",JsonHelper.S(details,"notes"),true);
  ActiveGrid=Grid(new[]{"description","qty","price"},true,300);
  // A new invoice starts with one line per asset of the working company; a saved invoice reloads
  // its stored lines.
  if(invoice==null)LoadInvoiceAssets(WorkingCompany);else foreach(var l in JsonHelper.Rows(JsonHelper.Get(details,"lines")))ActiveGrid.Rows.Add(JsonHelper.S(l,"description"),JsonHelper.Get(l,"qty"),JsonHelper.Get(l,"price"));
  AddInvoicePricing();
  Actions.Controls.Add(Button("Save invoice  Ctrl+S",SaveInvoice));
  Actions.Controls.Add(Button("Invoice completed work",()=>CompletedWorkInvoice(null,true)));
  if(invoice!=null){Actions.Controls.Add(Button("Revision history",()=>ShowInvoiceRevisions(invoice)));Actions.Controls.Add(Button("Invoice PDF",()=>Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(invoice,"id"),JsonHelper.S(invoice,"number")+".pdf")));Actions.Controls.Add(Button("Email invoice",()=>EmailInvoice(invoice)));}
  Actions.Controls.Add(Button("Back",()=>Navigate("Invoices")));
  // A new invoice follows the chosen company at once: the working company switches and the editor
  // reopens on that company's own draft and lines.
  if(invoice==null)company.SelectedIndexChanged+=(s,e)=>{var id=Value("company_id");if(Loading||id==WorkingCompany)return;SaveDraft();WorkingCompany=id;SelectedAsset=null;NewInvoice();};
  // The draft is restored after the defaults so its values win; Loading is cleared only at the end
  // so restoring does not trigger the company switch.
  RestoreDraft();if(invoice==null)SelectChoice(company,WorkingCompany);Loading=false;FitLayout();UpdateWorkspaceHeader();
 }
 /// <summary>Saves the editor: lines from the grid, the total in whole cents computed in decimal.</summary>
 void SaveInvoice(){
  // Quantity and price become decimals through LocalApi.Dec before validation and totalling.
  var lines=GridValues(ActiveGrid).Select(r=>JsonHelper.D("description",JsonHelper.S(r,"description"),"qty",LocalApi.Dec(JsonHelper.Get(r,"qty")),"price",LocalApi.Dec(JsonHelper.Get(r,"price")))).ToList();decimal gst;
  // GST is parsed with the invariant culture, so "10.5" passes while a negative or non-numeric
  // value is rejected.
  if(Value("company_id")=="")throw new Exception("Choose the customer company.");if(lines.Count==0)throw new Exception("Add at least one invoice line.");if(!decimal.TryParse(Value("gst"),NumberStyles.Float,CultureInfo.InvariantCulture,out gst)||gst<0)throw new Exception("GST % must be a number, such as 10.");
  var total=LocalApi.Cents(JsonHelper.D("lines",lines,"gst",gst));var extra=JsonHelper.Obj(ExtraDraft);var source=JsonHelper.Get(extra,"billingSource");
  // A null id makes a new record. New invoices take the open site, while edits keep their original
  // site_id; job_id is lifted out of billingSource.
  var id=Api.Action("invoice",JsonHelper.D("id",JsonHelper.Get(extra,"invoice_id"),"company_id",Value("company_id"),"number",Value("number"),"date",Value("date"),"due",Value("due"),"details",JsonHelper.D("site_id",JsonHelper.Get(extra,"invoice_id")==null?FileSite():JsonHelper.S(extra,"site_id"),"lines",lines,"gst",gst,"total",total,"notes",Value("notes"),"billingSource",source,"job_id",JsonHelper.Get(source,"job_id"))));
  // Cents divided in decimal: 12345 shows as 123.45.
  Done("Invoice saved — AUD $"+(total/100m).ToString("F2"));Navigate("Invoices");
 }
 /// <summary>One line (qty 1, unpriced) for each asset of the company at the working site.</summary>
 void LoadInvoiceAssets(string companyId){foreach(var a in Assets().Where(x=>JsonHelper.S(x,"company_id")==companyId))ActiveGrid.Rows.Add(JsonHelper.S(a,"number")+" — "+JsonHelper.S(a,"description")+(JsonHelper.S(a,"required_test")=="fire"?" (fire service)":" (test and tag)"),1,0m);}
 /// <summary>Per-line pricing (all lines or the selected ones) and a fixed job price.</summary>
 void AddInvoicePricing(){
  var row=Row();row.Controls.Add(new Label{Text="Price each $",AutoSize=true,Padding=new Padding(0,8,4,0)});var unit=new TextBox{Width=90};Inputs["unitPrice"]=unit;row.Controls.Add(unit);
  // Shared parser for both price boxes: invariant format and no negatives, so "12,50" is refused.
  Func<TextBox,string,decimal> amount=(t,what)=>{decimal v;if(!decimal.TryParse(t.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out v)||v<0)throw new Exception("Enter the "+what+" as a number, such as 12.50.");return v;};
  row.Controls.Add(Button("Apply to all lines",()=>ApplyInvoicePrice(amount(unit,"price"),false)));row.Controls.Add(Button("Apply to selected lines",()=>ApplyInvoicePrice(amount(unit,"price"),true)));
  var fixedRow=Row();fixedRow.Controls.Add(new Label{Text="Fixed job price",AutoSize=true,Padding=new Padding(0,8,4,0)});var text=new TextBox{Width=300,Text="Fixed price service"};var price=new TextBox{Width=90};Inputs["fixedDescription"]=text;Inputs["fixedPrice"]=price;fixedRow.Controls.Add(text);fixedRow.Controls.Add(new Label{Text="$",AutoSize=true,Padding=new Padding(0,8,0,0)});fixedRow.Controls.Add(price);
  // A blank description falls back to the default text.
  fixedRow.Controls.Add(Button("Use fixed price",()=>SetFixedJobPrice(text.Text.Trim()==""?"Fixed price service":text.Text.Trim(),amount(price,"fixed price"))));
  // Editing any pricing box marks the page as changed.
  foreach(var t in new[]{unit,text,price})t.TextChanged+=(s,e)=>Changed();
 }
 /// <summary>
 /// A row counts as selected if the row or any of its cells is selected; the new-row placeholder is
 /// never priced.
 /// </summary>
 void ApplyInvoicePrice(decimal price,bool selectedOnly){var rows=ActiveGrid.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow&&(!selectedOnly||r.Selected||r.Cells.Cast<DataGridViewCell>().Any(c=>c.Selected))).ToList();if(selectedOnly&&rows.Count==0)throw new Exception("Select the lines to price first.");foreach(var r in rows)r.Cells["price"].Value=price;Changed();}
 /// <summary>
 /// The fixed price replaces every line with a single line of quantity 1.
 /// </summary>
 void SetFixedJobPrice(string description,decimal price){ActiveGrid.Rows.Clear();ActiveGrid.Rows.Add(description,1,price);Changed();}
 /// <summary>
 /// Replaces the extra draft data and clears the modified flag.
 /// </summary>
 void SetDraft(object extra){ExtraDraft=extra;Modified=false;}
 /// <summary>
 /// The PDF is fetched and checked before any email text is built.
 /// </summary>
 void EmailInvoice(Dictionary<string,object> invoice){if(invoice==null)throw new Exception("Select an invoice.");var pdf=Api.Download("/api/pdf","&kind=invoice&id="+JsonHelper.S(invoice,"id"));CheckPdf(pdf);OpenEmailDraft("Invoice-"+JsonHelper.S(invoice,"number"),BuildInvoiceEmail(invoice,pdf));}
 /// <summary>A raw MIME draft (X-Unsent) to the customer's email, with the invoice PDF attached.</summary>
 string BuildInvoiceEmail(Dictionary<string,object> invoice,byte[] pdf){
  var company=JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(c=>JsonHelper.S(c,"id")==JsonHelper.S(invoice,"company_id"));var details=JsonHelper.Get(invoice,"details");
  // CR and LF are stripped from the address so it stays a single header line; the boundary carries
  // a fresh GUID.
  string to=JsonHelper.S(JsonHelper.Get(company,"details"),"email").Replace("\r","").Replace("\n",""),number=JsonHelper.S(invoice,"number"),subject="Invoice "+number,boundary="ObroFen"+Guid.NewGuid().ToString("N");
  // The total is stored in cents; the due date and payment details appear only when present.
  var bank=JsonHelper.S(JsonHelper.Get(State,"business"),"bank");var text="Please find attached invoice "+number+" for AUD $"+(JsonHelper.N(details,"total")/100.0).ToString("F2")+(JsonHelper.S(invoice,"due")==""?"":", due "+JsonHelper.S(invoice,"due"))+"."+(bank==""?"":"\r\n\r\nPayment details: "+bank)+"\r\n\r\nThank you.";
  // The subject is encoded as a UTF-8 base64 word only when it holds non-ASCII characters. The
  // body and PDF are base64 with line breaks. The attachment name keeps only ASCII characters and
  // drops quotes, and the last boundary ends with "--".
  return "X-Unsent: 1\r\nTo: "+to+"\r\nSubject: "+(subject.Any(c=>c>127)?"=?UTF-8?B?"+Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))+"?=":subject)+"\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\""+boundary+"\"\r\n\r\n--"+boundary+"\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(Encoding.UTF8.GetBytes(text),Base64FormattingOptions.InsertLineBreaks)+"\r\n--"+boundary+"\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"Invoice-"+new string(number.Where(c=>c<128&&c!='"').ToArray())+".pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(pdf,Base64FormattingOptions.InsertLineBreaks)+"\r\n--"+boundary+"--\r\n";
 }
 /// <summary>
 /// Ids are compared as strings; any kind other than "invoice" is looked up in crm and goes to
 /// EmailQuote.
 /// </summary>
 void EmailDialog(string kind,int id){var record=JsonHelper.Rows(JsonHelper.Get(State,kind=="invoice"?"invoices":"crm")).FirstOrDefault(r=>JsonHelper.S(r,"id")==id.ToString());if(record==null)throw new Exception("That "+kind+" no longer exists.");if(kind=="invoice")EmailInvoice(record);else EmailQuote(record);}
 /// <summary>Saves the MIME text as an .eml draft through a save dialog; nothing is sent.</summary>
 void OpenEmailDraft(string name,string mime){var path=SavePath(name+".eml","Email draft with attachments|*.eml");if(path==null)return;WriteExportFile(path,Encoding.ASCII.GetBytes(mime));Status.Text="Email draft saved: "+path;if(!Quiet)MessageBox.Show(this,"Email draft saved with its attachment. Open it in a compatible email app, review and send when online. Nothing has been sent by ObroFen.","Email draft ready",MessageBoxButtons.OK,MessageBoxIcon.Information);}
 /// <summary>
 /// The file name is the job number plus the document name with its first letter capitalized
 /// ("checklist" becomes "Checklist"), except "jsa", which becomes "JSA"; an empty name would throw
 /// at name[0].
 /// </summary>
 void SavePdf(string path,string query,string name){var id=query.Split('&').Where(p=>p.StartsWith("id=")).Select(p=>p.Substring(3)).FirstOrDefault();var job=JsonHelper.Rows(JsonHelper.Get(State,"jobs")).FirstOrDefault(j=>JsonHelper.S(j,"id")==id);Download(path,query,JsonHelper.S(job,"number")+" "+(name=="jsa"?"JSA":char.ToUpper(name[0])+name.Substring(1))+".pdf");}
 /// <summary>Download with a file name worked out from the kind and id; the query may lack its leading "&amp;".</summary>
 void DownloadReport(string path,string query){
  // Each pair is split at its first '=', so a value may itself contain '='; a repeated key makes
  // ToDictionary throw.
  if(!query.StartsWith("&"))query="&"+query;var q=query.Split(new[]{'&'},StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Split(new[]{'='},2)).ToDictionary(p=>p[0],p=>p.Length>1?p[1]:"");string kind,id,from,to;q.TryGetValue("kind",out kind);q.TryGetValue("id",out id);q.TryGetValue("from",out from);q.TryGetValue("to",out to);
  // Quote id 7 gives "Quotation-QT-00007"; an invoice uses its stored number, a report its period,
  // and any other kind is used as the name.
  var name=kind=="quote"?"Quotation-QT-"+(id??"").PadLeft(5,'0'):kind=="invoice"?"Invoice-"+JsonHelper.S(JsonHelper.Rows(JsonHelper.Get(State,"invoices")).FirstOrDefault(i=>JsonHelper.S(i,"id")==id),"number"):kind=="report"?"Service report "+from+" to "+to:kind;
  Download(path,query,name+".pdf");
 }
}
}
