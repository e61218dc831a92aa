/*
 * Builds the company-workspace screens of the main form: the customer CRM page, the enquiry list,
 * the quote editor, the CRM entry dialog, the invoice customer chooser, the invoice revision
 * viewer, the company archive and the workspace menu and header. Each page builder calls
 * SaveDraft, ClearView and sets Title, fills a grid whose rows carry their source record
 * dictionary in Tag, and adds Actions buttons that read the selected row's Tag. It ends by setting
 * Loading to false and calling FitLayout. Changes go through Api.Action, then RefreshState, then
 * the page is rebuilt or another one opened. A missing selection or context is reported by
 * throwing an Exception from the handler.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IxleNex {
    public partial class MainForm : Form {
        /// <summary>
        /// Shows one company and site: a contact summary, site totals and a status-sorted activity
        /// grid. It needs both WorkingCompany and FileSite() to be non-empty, because every filter
        /// below compares records against them.
        /// </summary>
        void CustomerCrm() {
            if (WorkingCompany == "" || FileSite() == "") throw new Exception("Select a company first.");
            SaveDraft(); Page = "Customer CRM"; ClearView(); Title.Text="Customer CRM"; UpdateWorkspaceHeader();
            var company=JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(x=>JsonHelper.S(x,"id")==WorkingCompany);
            object details=JsonHelper.Get(company,"details");
            Heading(JsonHelper.S(company,"name")); Note(JsonHelper.S(details,"contact")+"  ·  "+JsonHelper.S(details,"phone")+"  ·  "+JsonHelper.S(details,"email")+"\n"+JsonHelper.S(details,"address"));
            var quick=Row(); quick.Controls.Add(Button("+ New invoice",NewInvoice)); quick.Controls.Add(Button("View invoices",()=>Navigate("Invoices"))); quick.Controls.Add(Button("+ New quote",QuoteForm)); quick.Controls.Add(Button("Open asset register",()=>Navigate("Asset Register")));
            // Only invoices for this company whose details name the open site are counted, so
            // invoices without a site stay out of this total.
            var invoices=JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Where(x=>JsonHelper.S(x,"company_id")==WorkingCompany && JsonHelper.S(JsonHelper.Get(x,"details"),"site_id")==FileSite()).ToList();
            // Outstanding is the sum of details.total for invoices whose paid flag is not "1".
            // Totals are whole cents, so unpaid totals of 12550 and 4000 give 16550 / 100.0, shown
            // as "165.50".
            Note("This site: "+Assets().Count+" assets · "+invoices.Count+" invoices · outstanding AUD $"+(invoices.Where(x=>JsonHelper.S(x,"paid")!="1").Sum(x=>JsonHelper.N(JsonHelper.Get(x,"details"),"total",0))/100.0).ToString("F2"));
            Heading("Activity and quotations"); Note("Notes, follow-ups, appointments and quotes for this company. Overdue and today's open tasks appear first.");
            // Open entries sort first because false orders before true. Within each group, dates
            // sort as strings, so undated entries come before dated ones, and in YYYY-MM-DD form
            // earlier dates come first.
            var rows=JsonHelper.Rows(JsonHelper.Get(State,"crm")).Where(x=>InFile(x)).OrderBy(x=>JsonHelper.S(x,"done")=="True").ThenBy(x=>JsonHelper.S(x,"date")).ToList();
            var g=Grid(new[]{"Type","Description","Date","Time","Status"},false,380);
            // Status needs the YYYY-MM-DD format, because ordinal string order then matches date
            // order. A non-empty date that sorts below Today() is Overdue, an equal one is Due
            // today, and an empty date stays Open. The record goes in Tag for the action buttons.
            foreach(var r in rows){ bool done=JsonHelper.S(r,"done")=="True"; string d=JsonHelper.S(r,"date"); string st=done?"Completed":d!="" && string.CompareOrdinal(d,Today())<0?"Overdue":d==Today()?"Due today":"Open"; int i=g.Rows.Add(JsonHelper.S(r,"kind"),JsonHelper.S(r,"title"),d,JsonHelper.S(r,"time"),st); g.Rows[i].Tag=r; }
            // Returns null when no row is current. Each handler below checks for null before using
            // the record.
            Func<Dictionary<string,object>> selected=delegate{ return g.CurrentRow==null?null:g.CurrentRow.Tag as Dictionary<string,object>; };
            // Each iteration of the foreach gets its own k, so each button passes its own kind to
            // CrmAdd.
            foreach(string k in new[]{"note","followup","appointment"}) Actions.Controls.Add(Button("Add "+k,delegate{CrmAdd(k);}));
            Actions.Controls.Add(Button("Edit selected",delegate{var r=selected(); if(r==null)throw new Exception("Select an entry."); EditCrmRecord(r);}));
            Actions.Controls.Add(Button("New quote",QuoteForm));
            Actions.Controls.Add(Button("Quotation PDF",delegate{var r=selected(); if(r==null || JsonHelper.S(r,"kind")!="quote")throw new Exception("Select a quote first."); DownloadReport("/api/pdf","kind=quote&id="+JsonHelper.S(r,"id"));}));
            Actions.Controls.Add(Button("Email quotation",delegate{var r=selected(); if(r==null || JsonHelper.S(r,"kind")!="quote")throw new Exception("Select a quote first."); EmailQuote(r);}));
            Actions.Controls.Add(Button("View details",delegate{var r=selected(); if(r==null)throw new Exception("Select an entry."); Note(JsonHelper.S(r,"notes")==""?JsonHelper.S(r,"title"):JsonHelper.S(r,"title")+"\r\n"+JsonHelper.S(r,"notes"));}));
            // The whole record is sent again with done set, so the other fields go with it.
            // Afterwards the state is reloaded and the page rebuilt to show the new status.
            Actions.Controls.Add(Button("Mark complete",delegate{var r=selected(); if(r==null)throw new Exception("Select an entry."); Api.Action("crm",JsonHelper.D(new object[]{"id",JsonHelper.Get(r,"id"),"company_id",JsonHelper.Get(r,"company_id"),"site_id",JsonHelper.Get(r,"site_id"),"kind",JsonHelper.S(r,"kind"),"title",JsonHelper.S(r,"title"),"notes",JsonHelper.S(r,"notes"),"date",JsonHelper.S(r,"date"),"time",JsonHelper.S(r,"time"),"done","true"})); RefreshState(); CustomerCrm();}));
            // Sends only ids with action "convert", using the current company and site rather than
            // the quote's own. It then opens the Invoices page.
            Actions.Controls.Add(Button("Quote → invoice",delegate{var r=selected(); if(r==null || JsonHelper.S(r,"kind")!="quote")throw new Exception("Select a quote first."); Api.Action("crm",JsonHelper.D(new object[]{"company_id",WorkingCompany,"site_id",FileSite(),"id",JsonHelper.Get(r,"id"),"action","convert"})); RefreshState(); Navigate("Invoices");})); Actions.Controls.Add(Button("Back",()=>Navigate("Companies")));
            Loading=false; FitLayout();
        }
        /// <summary>
        /// Details holds a JSON string, which is parsed here before its lines and totals are read.
        /// Each line becomes "description · qty × $price". The total is in cents, so 24200 prints
        /// as "Total AUD $242.00", followed by the notes.
        /// </summary>
        string FormatInvoiceRevision(object record) {
            var meta=JsonHelper.Json.DeserializeObject(JsonHelper.S(record,"details"));
            return string.Join("\r\n",JsonHelper.Rows(JsonHelper.Get(meta,"lines")).Select(l=>JsonHelper.S(l,"description")+" · "+JsonHelper.S(l,"qty")+" × $"+JsonHelper.S(l,"price")))+"\r\nTotal AUD $"+(JsonHelper.N(meta,"total",0)/100.0).ToString("F2")+"\r\n"+JsonHelper.S(meta,"notes");
        }
        /// <summary>
        /// Revisions are looked up in State["invoiceRevisions"] under the invoice's id. Each one
        /// gets its revisedAt stamp, number, dates and the formatted lines. No revisions give an
        /// empty join, which shows the "No saved edits yet." text instead.
        /// </summary>
        void ShowInvoiceRevisions(Dictionary<string,object> invoice) {
            var revisions=JsonHelper.Rows(JsonHelper.Get(JsonHelper.Get(State,"invoiceRevisions"),JsonHelper.S(invoice,"id")));
            var text=string.Join("\r\n\r\n",revisions.Select(r=>"Before edit: "+JsonHelper.S(r,"revisedAt")+"\r\n"+JsonHelper.S(r,"number")+" · "+JsonHelper.S(r,"date")+" · Due "+JsonHelper.S(r,"due")+"\r\n"+FormatInvoiceRevision(r)));
            using(Form f=new Form(){Text="Invoice revision history",Width=800,Height=600,StartPosition=FormStartPosition.CenterParent}){
                f.Controls.Add(new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=text==""?"No saved edits yet.":text});
                f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Quotes open in the quote editor, passing on their enquiry flag. Every other kind reopens
        /// the CrmAdd dialog for its own kind, filled from the record.
        /// </summary>
        void EditCrmRecord(Dictionary<string,object> record) {
            if(JsonHelper.S(record,"kind")=="quote") QuoteEditor(JsonHelper.S(record,"enquiry")=="True",record); else CrmAdd(JsonHelper.S(record,"kind"),record);
        }
        /// <summary>
        /// Regroups the invoice form's number, GST, date and due inputs into two labelled rows, and
        /// hides the company and notes rows. Inputs must already hold all six keys, or the indexer
        /// throws.
        /// </summary>
        void CompactInvoiceHeader() {
            Inputs["company_id"].Parent.Visible=false;
            var stack=new FlowLayoutPanel{Width=720,Height=90,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(0,0,0,8)};
            // The new stack takes the number row's position, so this index must be read before the
            // loop below disposes that row.
            Body.Controls.Add(stack); Body.Controls.SetChildIndex(stack,Body.Controls.GetChildIndex(Inputs["number"].Parent));
            // Adding an input to the new row moves it out of its old parent, because a WinForms
            // control has one parent. Disposing the old row afterwards therefore leaves the moved
            // input alive.
            foreach(var names in new[]{new[]{"number","gst"},new[]{"date","due"}}){ var row=new FlowLayoutPanel{Width=700,Height=40,WrapContents=false}; stack.Controls.Add(row); foreach(var name in names){ var input=Inputs[name]; var old=input.Parent; string caption=name=="number"?"Invoice no.":name=="gst"?"GST %":name=="date"?"Invoice date":"Due date"; row.Controls.Add(new Label{Text=caption,Width=125,Height=30,TextAlign=ContentAlignment.MiddleLeft}); input.Width=name=="gst"?70:170; row.Controls.Add(input); old.Dispose(); } }
            // The notes row is hidden rather than removed, so its input stays in Inputs and the
            // toggle button can bring it back.
            var noteRow=Inputs["notes"].Parent; noteRow.Visible=false; Control notes=noteRow;
            var notesButton=Button("Show / hide notes",delegate{notes.Visible=!notes.Visible;});
            Actions.Controls.Add(notesButton);
        }
        /// <summary>
        /// Modal two-step chooser for a company and one of its sites. When the dialog is confirmed,
        /// that pair is activated and a new invoice is started.
        /// </summary>
        void ChooseInvoiceCustomer() {
            SaveDraft();
            string chosenCompany="", chosenSite="";
            using(var form=new Form{Text="New invoice — choose customer and site",Width=600,Height=340,StartPosition=FormStartPosition.CenterParent,Font=this.Font}){
                var stack=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),FlowDirection=FlowDirection.TopDown,WrapContents=false}; form.Controls.Add(stack);
                stack.Controls.Add(new Label{Text="1. Customer",AutoSize=true});
                var companies=new ComboBox{Width=530,DropDownStyle=ComboBoxStyle.DropDownList}; companies.Items.AddRange(CompanyChoices().Cast<object>().ToArray()); stack.Controls.Add(companies);
                stack.Controls.Add(new Label{Text="2. Site to invoice",AutoSize=true});
                var sites=new ComboBox{Width=530,DropDownStyle=ComboBoxStyle.DropDownList}; stack.Controls.Add(sites);
                stack.Controls.Add(new Label{Text="Assets and customer details are loaded automatically. Choose fixed or per-item pricing on the next screen.",Width=530,Height=55});
                // The handler is attached before the preselection loop below, so selecting
                // WorkingCompany fills the site list at once. The first site is chosen when there
                // are any.
                companies.SelectedIndexChanged+=delegate{ sites.Items.Clear(); var c=companies.SelectedItem as Choice; if(c==null)return; foreach(var s in SiteChoices(c.Id)) sites.Items.Add(s); if(sites.Items.Count>0)sites.SelectedIndex=0;};
                for(int i=0;i<companies.Items.Count;i++) if(((Choice)companies.Items[i]).Id==WorkingCompany) companies.SelectedIndex=i;
                var buttons=new FlowLayoutPanel{Width=530,Height=55}; stack.Controls.Add(buttons);
                buttons.Controls.Add(Button("Continue to invoice",delegate{
                    // A site can be selected only after a company has filled the list, so the
                    // company cast after this check has an item to read.
                    if(sites.SelectedItem==null)throw new Exception("Choose a site first.");
                    chosenCompany=((Choice)companies.SelectedItem).Id; chosenSite=((Choice)sites.SelectedItem).Id;
                    form.DialogResult=DialogResult.OK;
                }));
                buttons.Controls.Add(Button("Cancel",delegate{ form.DialogResult=DialogResult.Cancel; }));
                // Setting DialogResult in a button closes the modal dialog. The chosen ids are
                // kept in locals so they outlive the disposed form.
                if(form.ShowDialog(this)!=DialogResult.OK) return;
            }
            ActivateCompany(chosenCompany,chosenSite); NewInvoice();
        }
        /// <summary>
        /// Builds a MIME message: a base64 UTF-8 text part and the PDF as a base64 attachment,
        /// split by a random boundary. The client details may arrive as a JSON string or as an
        /// object, and both are read the same way.
        /// </summary>
        string QuoteEmailContent(object quote,byte[] pdf) {
            object client=JsonHelper.Get(quote,"client"), details=JsonHelper.Get(client,"details"); object linked=details is string?JsonHelper.Json.DeserializeObject((string)details):details;
            // CR and LF are stripped from the address so it cannot add header lines. Ids are
            // padded to five digits, so id 42 becomes QT-00042.
            string to=JsonHelper.S(linked,"email").Replace("\r","").Replace("\n",""), number="QT-"+JsonHelper.S(quote,"id").PadLeft(5,'0'), boundary="ObroFen"+Guid.NewGuid().ToString("N");
            // X-Unsent: 1 marks the message as an unsent draft. The attachment's base64 gets line
            // breaks every 76 characters, and the final boundary ends with "--".
            string message="X-Unsent: 1\r\nTo: "+to+"\r\nSubject: Quotation "+number+"\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\""+boundary+"\"\r\n\r\n--"+boundary+"\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(Encoding.UTF8.GetBytes("Please find attached quotation "+number+". Please reply to confirm acceptance or discuss any changes."))+"\r\n--"+boundary+"\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"Quotation.pdf\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"+Convert.ToBase64String(pdf,Base64FormattingOptions.InsertLineBreaks)+"\r\n--"+boundary+"--\r\n";
            return message;
        }
        /// <summary>
        /// Only quote records are accepted. The PDF is downloaded and passed to CheckPdf before the
        /// message is built around it, so the draft is never built without a checked attachment.
        /// </summary>
        void EmailQuote(object quote) {
            if(JsonHelper.S(quote,"kind")!="quote") throw new Exception("Select a quote first.");
            byte[] pdf=Api.Download("/api/pdf","&kind=quote&id="+JsonHelper.S(quote,"id")); CheckPdf(pdf); OpenEmailDraft("Quotation-"+JsonHelper.S(quote,"id"),QuoteEmailContent(quote,pdf));
        }

        /// <summary>
        /// Lists every CRM record flagged as an enquiry, with no company or site filter. A quote
        /// shows as Invoiced once it has an invoice_id.
        /// </summary>
        void Enquiries() {
            SaveDraft(); ClearView(); Title.Text="Enquiries & quotations"; Note("Quote new contacts without a customer file or assets. Customer records are created only when you accept and convert.");
            var g=Grid(new[]{"Quote","Customer","Date","Status"},false,350);
            foreach(var r in JsonHelper.Rows(JsonHelper.Get(State,"crm")).Where(x=>JsonHelper.S(x,"enquiry")=="True")){int i=g.Rows.Add("QT-"+JsonHelper.S(r,"id").PadLeft(5,'0'),JsonHelper.S(r,"contactName"),JsonHelper.S(r,"date"),JsonHelper.S(r,"invoice_id")==""?"Quotation":"Invoiced");g.Rows[i].Tag=r;}
            Func<Dictionary<string,object>> selected=()=>g.CurrentRow==null?null:g.CurrentRow.Tag as Dictionary<string,object>;
            Actions.Controls.Add(Button("View / Edit quote",delegate{var r=selected();if(r==null)throw new Exception("Select a quote.");QuoteEditor(JsonHelper.S(r,"enquiry")=="True",r);}));
            Actions.Controls.Add(Button("New enquiry quote",NewEnquiry));
            Actions.Controls.Add(Button("Quotation PDF",delegate{var r=selected();if(r==null)throw new Exception("Select a quote.");DownloadReport("/api/pdf","kind=quote&id="+JsonHelper.S(r,"id"));}));
            Actions.Controls.Add(Button("Email quotation",delegate{var r=selected();if(r==null)throw new Exception("Select a quote.");EmailQuote(r);}));
            // The server's convert reply supplies the new company and site ids, which are
            // activated before the new invoice opens. The state is reloaded first so those records
            // can be found.
            Actions.Controls.Add(Button("Accept / create invoice",delegate{var r=selected();if(r==null||JsonHelper.S(r,"enquiry")!="True")throw new Exception("Select an enquiry quote.");var rec=Api.Action("convert-enquiry",JsonHelper.D(new object[]{"id",JsonHelper.Get(r,"id")}));RefreshState();ActivateCompany(JsonHelper.S(rec,"company_id"),JsonHelper.S(rec,"site_id"));NewInvoice();}));
            // Back always returns to the Companies page, since this list is not tied to a company.
            Actions.Controls.Add(Button("Back",()=>Navigate("Companies")));
            Loading=false; FitLayout();
        }
        /// <summary>
        /// Field set depends on kind. A note asks for description and notes, a followup also asks
        /// for a date (default today), and an appointment also asks for a time (default 09:00). An
        /// existing record fills the same fields.
        /// </summary>
        void CrmAdd(string kind,Dictionary<string,object> existing=null) {
            var values=new Dictionary<string,string>{{"Description",""},{"Notes",""}}; if(kind!="note")values["Date (YYYY-MM-DD)"]=Today(); if(kind=="appointment")values["Time (HH:MM)"]="09:00";
            if(existing!=null){values["Description"]=JsonHelper.S(existing,"title"); values["Notes"]=JsonHelper.S(existing,"notes"); if(kind!="note")values["Date (YYYY-MM-DD)"]=JsonHelper.S(existing,"date"); if(kind=="appointment")values["Time (HH:MM)"]=JsonHelper.S(existing,"time");}
            // Ask returning null means the dialog was cancelled, and nothing is sent.
            var answer=Ask((existing==null?"New ":"Edit ")+kind,values); if(answer==null)return;
            // The entry is saved under the current company and site, not the ones stored on the
            // existing record. Notes send an empty date, and kinds other than appointment send an
            // empty time.
            Api.Action("crm",JsonHelper.D(new object[]{"id",JsonHelper.Get(existing,"id"),"company_id",WorkingCompany,"site_id",FileSite(),"kind",kind,"title",answer["Description"],"notes",answer["Notes"],"date",kind=="note"?"":answer["Date (YYYY-MM-DD)"],"time",kind=="appointment"?answer["Time (HH:MM)"]:""}));
            RefreshState(); CustomerCrm();
        }
        void QuoteForm() { QuoteEditor(false,null); }
        void NewEnquiry() { QuoteEditor(true,null); }
        /// <summary>
        /// Shared editor for customer quotes and enquiry quotes. The enquiry form adds contact
        /// fields, skips the asset load, and returns to a different page.
        /// </summary>
        void QuoteEditor(bool enquiry,Dictionary<string,object> existing=null) {
            // An edit keys its draft by record id. The ternary binds looser than +, so new
            // customer quotes get "native-quote:" plus NewDraftScope(), while all new enquiries
            // share the fixed "native-enquiry" key.
            SaveDraft(); Page="Quotes"; ClearView(); Title.Text="New quote";DraftKey = existing!=null?(enquiry?"native-enquiry-edit:":"native-quote-edit:")+JsonHelper.S(existing,"id"):enquiry?"native-enquiry":"native-quote:"+NewDraftScope();
            if(enquiry){Title.Text="Quotation — new enquiry";Field("contactName","Customer / business *","");Field("email","Email","");Field("phone","Phone","");Field("address","Address","");Field("siteName","Site (optional)","");}
            // Valid until defaults to 30 days from today in yyyy-MM-dd form. Payment method
            // defaults to the business bank field.
            Field("title","Quote description","Service quote");Field("date","Quote date",Today());Field("validUntil","Valid until",DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"));Field("gst","GST %","10");Field("notes","Scope / exclusions","",true);Field("terms","Payment / work terms","Work dates to be agreed on acceptance.",true);Field("workDates","Start / finish dates","To be agreed");Field("paymentMethod","Payment method",JsonHelper.S(JsonHelper.Get(State,"business"),"bank"));
            // Enquiries have no customer file yet, so only customer quotes preload the working
            // company's assets into the line grid.
            ActiveGrid=Grid(new[]{"description","qty","price"},true,240); if(!enquiry)LoadInvoiceAssets(WorkingCompany); AddInvoicePricing();
            // The draft is cleared only after the save call returns. If the save throws, the draft
            // survives for the next open. Every editor value is sent with the lines.
            Actions.Controls.Add(Button("Save quote",delegate{var values=Values();foreach(var kv in JsonHelper.D(new object[]{"id",JsonHelper.Get(existing,"id"),"company_id",enquiry?"":WorkingCompany,"site_id",FileSite(),"enquiry",enquiry?"true":"","lines",Rows()}))values[kv.Key]=kv.Value;var rec=Api.Action("quotation",values);ClearDraft();RefreshState();if(enquiry)Enquiries();else CustomerCrm();}));
            // Back returns to the page the quote belongs to, matching where a save lands.
            Actions.Controls.Add(Button("Back",delegate{if(enquiry)Enquiries();else CustomerCrm();}));
            // Only inputs with a matching key on the record are overwritten. The grid's default
            // rows are cleared and replaced by the saved lines.
            if(existing!=null){Title.Text="Edit quotation QT-"+JsonHelper.S(existing,"id");foreach(var pair in Inputs){if(JsonHelper.Get(existing,pair.Key)!=null)pair.Value.Text=JsonHelper.S(existing,pair.Key);}ActiveGrid.Rows.Clear();foreach(var line in JsonHelper.Rows(JsonHelper.Get(existing,"lines")))ActiveGrid.Rows.Add(JsonHelper.S(line,"description"),JsonHelper.Get(line,"qty"),JsonHelper.Get(line,"price"));}
            // Runs after the record's values are loaded, so anything it writes to the inputs takes
            // their place.
            RestoreDraft();
            Loading=false;FitLayout();
        }

        /// <summary>
        /// Each group's first string is its menu label and the rest are its pages. A click does
        /// nothing while the current Page is in the group, and otherwise opens the group's first
        /// page, or Companies if it has none.
        /// </summary>
        void BuildWorkspaceMenu(FlowLayoutPanel menu){
            menu.Top=165; menu.Height=Height-260;
            foreach(var group in WorkspaceGroups){
                Button b=Button(group[0],delegate{ if(group.Any(p=>p==Page))return; SaveDraft(); Navigate(group.Skip(1).FirstOrDefault()??"Companies");});
                b.AutoSize=false;b.Size=new Size(184,48);b.TextAlign=ContentAlignment.MiddleLeft;b.Padding=new Padding(14,0,0,0);b.Margin=new Padding(0,0,0,7);b.BackColor=Ink;b.ForeColor=Color.White;b.FlatAppearance.BorderSize=0;
                // WorkspaceNav maps each label to its button so UpdateWorkspaceHeader can
                // highlight the active group.
                WorkspaceNav[group[0]]=b;menu.Controls.Add(b);
            }
        }
        /// <summary>
        /// The label docks at the top, the switch button on the right and the tab strip at the
        /// bottom. UpdateWorkspaceHeader fills them later.
        /// </summary>
        void BuildWorkspaceHeader(){
            WorkspaceContext=new Label{Dock=DockStyle.Top,Height=30,ForeColor=Color.FromArgb(90,110,120),Font=new Font("Segoe UI",10f)};
            Header.Controls.Add(WorkspaceContext);
            Button switchButton=Button("Switch file / site",()=>Navigate("Companies"));switchButton.Dock=DockStyle.Right;switchButton.Width=175;Header.Controls.Add(switchButton);
            WorkspaceTabs=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=43,WrapContents=false,AutoScroll=true};Header.Controls.Add(WorkspaceTabs);
        }
        /// <summary>
        /// Rebuilds the tab strip for the group holding the current Page, falling back to the
        /// second group. It returns early until BuildWorkspaceHeader has created the tabs.
        /// </summary>
        void UpdateWorkspaceHeader(){
            if(WorkspaceTabs==null)return;
            var group=WorkspaceGroups.FirstOrDefault(g=>g.Skip(1).Contains(Page))??WorkspaceGroups[1];
            // ToArray takes a copy first, because disposing a control removes it from the
            // collection being looped over.
            foreach(Control c in WorkspaceTabs.Controls.Cast<Control>().ToArray())c.Dispose();WorkspaceTabs.Controls.Clear();
            foreach(var current in group.Skip(1)){
                var b=Button(current,delegate{if(Page!=current){SaveDraft();Navigate(current);}});
                b.Padding=new Padding(10,2,10,2);b.Font=new Font("Segoe UI",10f);b.AutoSize=false;
                // Tab width is the measured caption width plus 28 pixels, so each tab fits its
                // text. The current page is drawn teal.
                b.Size=new Size(TextRenderer.MeasureText(current,b.Font).Width+28,38);b.Padding=Padding.Empty;b.BackColor=Page==current?Teal:Color.White;b.ForeColor=Page==current?Color.White:Ink;WorkspaceTabs.Controls.Add(b);
            }
            foreach(var pair in WorkspaceNav){pair.Value.BackColor=pair.Key==group[0]?Teal:Color.White;pair.Value.ForeColor=pair.Key==group[0]?Color.White:Ink;}
            // On the Asset Register page its own button is lit and the Field work entry is reset.
            // WorkspaceNav must then hold a "Field work" key, or the indexer throws.
            if(AssetNavButton!=null){AssetNavButton.BackColor=Page=="Asset Register"?Teal:Color.White;AssetNavButton.ForeColor=Page=="Asset Register"?Color.White:Ink;if(Page=="Asset Register"){WorkspaceNav["Field work"].BackColor=Color.White;WorkspaceNav["Field work"].ForeColor=Ink;}}
            var company=JsonHelper.Rows(JsonHelper.Get(State,"companies")).FirstOrDefault(c=>JsonHelper.S(c,"id")==WorkingCompany);
            var site=JsonHelper.Rows(JsonHelper.Get(State,"sites")).FirstOrDefault(x=>JsonHelper.S(x,"id")==JsonHelper.S(Context(),"site_id"));
            // Shows the group, then the company name or a prompt, then the site name only when one
            // matches Context()'s site_id.
            WorkspaceContext.Text=group[0]+"  /  "+(company==null?"Choose a customer":JsonHelper.S(company,"name"))+(site==null?"":"  /  "+JsonHelper.S(site,"name"));
        }

        /// <summary>
        /// Unlike the CRM page, this page needs only a company. It lists invoices whose details
        /// have no site_id and CRM records with an empty site_id.
        /// </summary>
        void CompanyArchive() {
            if(WorkingCompany=="")throw new Exception("Choose a company first.");
            SaveDraft();
            ClearView(); Title.Text="Company archive - no site assigned"; Note("Older company-level records are kept here. They are not included in an open site's records.");
            var invoices=JsonHelper.Rows(JsonHelper.Get(State,"invoices")).Where(x=>JsonHelper.S(x,"company_id")==WorkingCompany && JsonHelper.S(JsonHelper.Get(x,"details"),"site_id")==""); var crm=JsonHelper.Rows(JsonHelper.Get(State,"crm")).Where(x=>JsonHelper.S(x,"company_id")==WorkingCompany && JsonHelper.S(x,"site_id")=="");
            var g=Grid(new[]{"Type","Reference","Date"},false,380);
            foreach(var r in invoices){int i=g.Rows.Add("Invoice",JsonHelper.S(r,"number"),JsonHelper.S(r,"date"));g.Rows[i].Tag=r;}
            foreach(var r in crm){int i=g.Rows.Add(JsonHelper.S(r,"kind"),JsonHelper.S(r,"title"),JsonHelper.S(r,"date"));g.Rows[i].Tag=r;}
            // Records with a number are treated as invoices and open as a PDF. Any other record
            // shows its title and, when present, its notes.
            Actions.Controls.Add(Button("View selected",delegate{var r=g.CurrentRow==null?null:g.CurrentRow.Tag as Dictionary<string,object>;if(r==null)throw new Exception("Select an archive item.");if(JsonHelper.S(r,"number")!="")DownloadReport("/api/pdf","kind=invoice&id="+JsonHelper.S(r,"id"));else Note(JsonHelper.S(r,"notes")==""?JsonHelper.S(r,"title"):JsonHelper.S(r,"title")+"\r\n"+JsonHelper.S(r,"notes"));}));
            Actions.Controls.Add(Button("Back",()=>Navigate("Companies")));Loading=false;FitLayout();
        }
    }
}
