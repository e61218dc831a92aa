using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 const string I3="see issue: Testing, fire safety and the asset register",I4="see issue: Tags, label printing, session setup and saved drafts",I5="see issue: Invoices and billing",I6="see issue: Customer CRM, quotes, enquiries and CSV import",I7="see issue: Job documents and reports",I9="see issue: Self-test passes end to end";
 void Save(bool fire,bool print){throw new NotImplementedException(I3);}
 void SaveTest(bool next,bool fire){throw new NotImplementedException(I3);}
 void SetResult(string result){throw new NotImplementedException(I3);}
 void ApplyElectricalFields(){}
 void TestingWorkflowButtons(){}
 void HistoryDialog(){throw new NotImplementedException(I3);}
 void FireProcedures(){throw new NotImplementedException(I3);}
 void Retest(bool print){throw new NotImplementedException(I3);}
 void Reprint(){throw new NotImplementedException(I3);}
 void Delete(){throw new NotImplementedException(I3);}
 void DeletedAssets(){throw new NotImplementedException(I3);}
 void OpenAssetForEdit(Dictionary<string,object> asset){throw new NotImplementedException(I3);}
 void Shortcuts(object sender,KeyEventArgs e){}
 void Download(string path,string query,string fileName){throw new NotImplementedException(I3);}
 void WriteExportFile(string path,byte[] bytes){throw new NotImplementedException(I3);}
 void TagSettings(){throw new NotImplementedException(I4);}
 void Drafts(){throw new NotImplementedException(I4);}
 Dictionary<string,string> invoiceTarget;
 void Invoices(){throw new NotImplementedException(I5);}
 void NewInvoice(){throw new NotImplementedException(I5);}
 void InvoiceEditor(Dictionary<string,object> invoice){throw new NotImplementedException(I5);}
 void SaveInvoice(){throw new NotImplementedException(I5);}
 void LoadInvoiceAssets(string companyId){throw new NotImplementedException(I5);}
 void AddInvoicePricing(){throw new NotImplementedException(I5);}
 void ApplyInvoicePrice(decimal price,bool selectedOnly){throw new NotImplementedException(I5);}
 void SetFixedJobPrice(string description,decimal price){throw new NotImplementedException(I5);}
 void SetDraft(object extra){throw new NotImplementedException(I5);}
 void EmailInvoice(Dictionary<string,object> invoice){throw new NotImplementedException(I5);}
 string BuildInvoiceEmail(Dictionary<string,object> invoice,byte[] pdf){throw new NotImplementedException(I5);}
 void EmailDialog(string kind,int id){throw new NotImplementedException(I5);}
 void OpenEmailDraft(string name,string mime){throw new NotImplementedException(I5);}
 void SavePdf(string path,string query,string name){throw new NotImplementedException(I5);}
 void DownloadReport(string path,string query){throw new NotImplementedException(I5);}
 List<Dictionary<string,object>> Rows(){throw new NotImplementedException(I6);}
 string DraftPath(string key){throw new NotImplementedException(I6);}
 string Cell(DataGridViewRow row,int index){throw new NotImplementedException(I7);}
 void Failure(Exception ex){throw new NotImplementedException(I7);}
 void Reports(){throw new NotImplementedException(I7);}
 internal void VerifyWorkflow(){throw new NotImplementedException(I9);}
 internal void VerifyInvoiceAndLayout(){throw new NotImplementedException(I9);}
}
class RecallForm : Form { internal Dictionary<string,object> Selected; public RecallForm(LocalApi api){throw new NotImplementedException("see issue: Testing, fire safety and the asset register");} }
}
