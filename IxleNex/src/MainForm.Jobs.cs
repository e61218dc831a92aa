using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxleNex {
public partial class MainForm : Form {
 /// <summary>The quote editor's grid lines, with qty and price as numbers.</summary>
 List<Dictionary<string,object>> Rows(){return GridValues(ActiveGrid).Select(r=>{r["qty"]=LocalApi.Dec(r["qty"]);r["price"]=LocalApi.Dec(r["price"]);return r;}).ToList();}
 string Cell(DataGridViewRow row,int index){return (Convert.ToString(row.Cells[index].Value)??"").Trim();}
 /// <summary>Reports a failed save and keeps the draft; in quiet mode the failure is rethrown for the self-test.</summary>
 void Failure(Exception ex){Status.Text="Not saved — "+ex.Message.Split('\n')[0]+" Your draft is kept.";SaveDraft();if(Quiet)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();MessageBox.Show(this,ex.Message,"ObroFen — please check",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);}
 /// <summary>Service report for a period and a service, the due summary and the register exports of the open site.</summary>
 void Reports(){
  Title.Text="Reports";Note("Service reports and register exports for the open site. Dates are YYYY-MM-DD; both ends of the period are included.");
  Field("from","Period from",Today());Field("to","Period to",Today());Select("service","Service",new[]{new Choice("electrical","Electrical test and tag"),new Choice("fire","Fire safety")},"electrical");
  Heading("Due list");Note(string.Join("  ·  ",new[]{"Overdue","Due today","Due soon","Out of service","Untested","Current"}.Select(s=>s+": "+Assets().Count(a=>DueStatus(a)==s))));
  Actions.Controls.Add(Button("Service report PDF",()=>{DateTime f,t;if(!DateTime.TryParseExact(Value("from"),"yyyy-MM-dd",null,System.Globalization.DateTimeStyles.None,out f)||!DateTime.TryParseExact(Value("to"),"yyyy-MM-dd",null,System.Globalization.DateTimeStyles.None,out t)||t<f)throw new Exception("Enter the period as YYYY-MM-DD, from before to.");DownloadReport("/api/pdf","kind=report&company="+WorkingCompany+"&site="+FileSite()+"&from="+Value("from")+"&to="+Value("to")+"&service="+Value("service"));}));
  Actions.Controls.Add(Button("Asset list (Excel)",()=>Download("/api/export","&format=xlsx&layout=list&company="+WorkingCompany+"&site="+FileSite(),"Asset List.xlsx")));
  Actions.Controls.Add(Button("Detailed register (Excel)",()=>Download("/api/export","&format=xlsx&company="+WorkingCompany+"&site="+FileSite(),"Detailed asset register.xlsx")));
  Actions.Controls.Add(Button("Site CSV",()=>Download("/api/export","&company="+WorkingCompany+"&site="+FileSite(),"Site assets.csv")));
 }
}
}
