/*
 * Runs a modal dialog that searches stored setup profiles by name and downloads one into a local
 * folder, or, for administrators, uploads the current setup as a new or updated profile. Typing
 * restarts a short timer, and each tick runs the search on a worker thread and shows only the
 * newest query's results. Connect, load and save share the working flag through Lock, so only one
 * network operation runs at a time and the form cannot close during one. Progress text from worker
 * threads is posted back to the status label through Report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class NasProfilesDialog : Form
{
 private readonly NasClient client=new NasClient();
 private readonly bool admin;
 private readonly Func<string> prepare;
 private TextBox credential=new TextBox(),search=new TextBox(),name=new TextBox(),code=new TextBox();
 private ListBox results=new ListBox();
 private Label state=new Label();
 private Button connect=new Button(),load=new Button(),save=new Button();
 private CheckBox update=new CheckBox();
 /// <summary>
 /// Debounce delay: each keystroke restarts this timer, so a search runs only after typing pauses
 /// for 450 ms.
 /// </summary>
 private Timer timer=new Timer{Interval=450};
 /// <summary>
 /// Bumped on every search edit; a search result is shown only if this is unchanged when it
 /// returns, so late replies to older queries are dropped.
 /// </summary>
 private int generation;
 /// <summary>
 /// Starts true, so searching works before the connect button is ever pressed.
 /// </summary>
 private bool working,connected=true;
 public string SelectedFolder;
 public NasProfilesDialog(bool isAdmin,Func<string> packageFactory)
 {
  admin=isAdmin;prepare=packageFactory;
  Text=admin?"NAS 프로필 검색 · 저장 (관리자)":"NAS 프로필 검색 (고객용)";
  ClientSize=new System.Drawing.Size(660,610);StartPosition=FormStartPosition.CenterParent;
  Font=new System.Drawing.Font("맑은 고딕",10f);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
  Controls.Add(new Label{Text=admin?"관리자 90일 인증으로 저장합니다. 별도 암호가 필요하지 않습니다.":"설치코드 (검색은 코드 없이 가능 / 다운로드용)",Left=20,Top=18,Width=430,Height=25});
  credential.SetBounds(20,48,450,28);credential.UseSystemPasswordChar=true;if(!admin)Controls.Add(credential);
  connect.SetBounds(485,46,150,32);connect.Text=admin?"관리자 인증 확인":"설치코드 적용";Controls.Add(connect);
  Controls.Add(new Label{Text="프로필 이름 · 1글자 이상 입력하면 아래에 검색됩니다",Left=20,Top=92,Width=610,Height=25});
  search.SetBounds(20,123,615,28);search.Enabled=true;Controls.Add(search);
  results.SetBounds(20,163,615,170);Controls.Add(results);
  load.SetBounds(20,345,615,38);load.Text="선택한 프로필 · 드라이버 다운로드 후 불러오기";load.Enabled=false;Controls.Add(load);
  name.SetBounds(20,420,300,28);code.SetBounds(335,420,300,28);code.UseSystemPasswordChar=false;
  update.SetBounds(20,457,315,28);update.Text="검색에서 선택한 기존 프로필 업데이트";
  save.SetBounds(350,456,285,35);save.Text="현재 설치 설정을 NAS에 저장";
  // The default install code is the first 16 hex digits of a new GUID, which already meets the
  // 12-character minimum that save checks.
  if(admin){Controls.Add(new Label{Left=20,Top=392,Width=300,Text="저장 이름 (1글자 이상)"});Controls.Add(new Label{Left=335,Top=392,Width=300,Text="고객 설치코드 (12자 이상)"});Controls.AddRange(new Control[]{name,code,update,save});save.Enabled=true;code.Text=Guid.NewGuid().ToString("N").Substring(0,16);}
  state.SetBounds(20,510,615,80);
  state.Text="암호 없이 이름을 검색할 수 있습니다. 관리자는 기존 90일 인증을 사용하고, 고객 다운로드는 설치코드를 사용합니다.";
  Controls.Add(state);
  connect.Click+=async(s,e)=>{
   if(working)return;working=true;connect.Enabled=false;
   try
   {
    if(admin){await EnsureAdmin();}
    else
    {
     // Rejecting short codes here keeps client.Code unchanged and the exception text becomes the
     // status message.
     if(credential.Text.Length<12)throw new Exception("설치코드는 12자 이상입니다.");
     client.Code=credential.Text;
    }
    connected=true;search.Enabled=true;save.Enabled=admin;credential.Clear();state.Text="연결되었습니다. 프로필 이름을 1글자 이상 입력하세요.";search.Focus();
   }
   catch(Exception ex){state.Text=ex.Message;}
   finally{working=false;connect.Enabled=true;}
  };
  search.TextChanged+=(s,e)=>
  {
   generation++;timer.Stop();results.Items.Clear();load.Enabled=false;
   if(search.Text.Trim().Length>=1){timer.Start();return;}
   state.Text="프로필 이름을 1글자 이상 입력하세요.";
  };
  timer.Tick+=async(s,e)=>
  {
   // A tick that arrives while another operation runs is dropped and not retried; only the next
   // edit schedules a new search.
   timer.Stop();if(working||!connected)return;int version=generation;var q=search.Text.Trim();
   try
   {
    List<NasItem> found=await Task.Run(()=>client.Search(q));
    if(IsDisposed||version!=generation)return;
    results.Items.Clear();foreach(var item in found)results.Items.Add(item);
    state.Text=found.Count+"개 프로필 · 선택 후 불러오세요.";
   }
   catch(Exception ex){if(!IsDisposed&&version==generation)state.Text=ex.Message;}
  };
  results.SelectedIndexChanged+=(s,e)=>{load.Enabled=results.SelectedItem!=null&&!working;if(results.SelectedItem!=null)name.Text=((NasItem)results.SelectedItem).name;};
  load.Click+=async(s,e)=>{
   var item=results.SelectedItem as NasItem;if(item==null||working)return;Lock(true);
   try
   {
    if(admin)await EnsureAdmin();
    // Administrators pass the application directory and customers pass null; Report forwards
    // progress from the worker thread.
    SelectedFolder=await Task.Run(()=>client.Download(item,Report,admin?AppDomain.CurrentDomain.BaseDirectory:null));
    // Working must be cleared first, or the FormClosing handler would cancel this Close.
    working=false;DialogResult=DialogResult.OK;Close();
   }
   catch(Exception ex){state.Text=ex.Message;Lock(false);}
  };
  save.Click+=async(s,e)=>
  {
   if(working||prepare==null)return;string title=name.Text.Trim(),secret=code.Text;NasItem existing=update.Checked?results.SelectedItem as NasItem:null;
   if(title.Length<1||secret.Length<12||(update.Checked&&existing==null)){state.Text="저장 이름·설치코드·업데이트 대상을 확인하세요.";return;}
   Lock(true);
   try
   {
    await EnsureAdmin();
    var foundSimilar=await Task.Run(()=>client.Similar(title));
    // Treats names as equal ignoring spaces and case, so "Office A" matches "officea".
    NasItem exact=foundSimilar.FirstOrDefault(x=>string.Equals(x.name.Replace(" ",""),title.Replace(" ",""),StringComparison.OrdinalIgnoreCase));
    if(existing==null&&exact!=null)
    {
     // Yes turns a new save into an update of the matching profile; No returns, and the finally
     // block still unlocks.
     if(MessageBox.Show(this,"같은 이름의 프로필이 있습니다: "+exact.name+"\n기존 프로필을 업데이트할까요? 다른 이름으로 저장하려면 아니오를 누르세요.","동일 이름 확인",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
     {state.Text="다른 저장 이름을 입력하세요.";return;}
     existing=exact;
    }
    else if(foundSimilar.Any(x=>existing==null || x.id!=existing.id))
    {
     if(MessageBox.Show(this,"비슷한 이름이 있습니다:\n"+string.Join("\n",foundSimilar.Select(x=>x.name))+"\n현재 이름으로 저장할까요?","유사 이름 확인",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)
     {return;}
    }
    // The package folder is built only after all confirmations, on the UI thread.
    string folder=prepare();
    NasItem result=await Task.Run(()=>client.Upload(folder,title,secret,existing,Report));
    state.Text="NAS 저장 완료: "+result.name+" (v"+result.version+")\r\n설치코드를 고객에게 별도로 전달하세요. 검색으로 다시 불러올 수 있습니다.";
   }
   catch(Exception ex){state.Text=ex.Message;}
   finally{Lock(false);}
  };
  FormClosing+=(s,e)=>{if(working)e.Cancel=true;};
  FormClosed+=(s,e)=>timer.Dispose();
 }
 /// <summary>
 /// Save stays enabled only for a connected administrator; load needs a selected result.
 /// </summary>
 private void Lock(bool value){working=value;connect.Enabled=!value;save.Enabled=!value&&admin&&connected;load.Enabled=!value&&results.SelectedItem!=null;search.Enabled=!value&&connected;results.Enabled=!value;name.Enabled=code.Enabled=update.Enabled=!value;}
 /// <summary>
 /// Called from worker threads, so the label update is posted to the UI thread.
 /// </summary>
 private void Report(string text){if(!IsDisposed)BeginInvoke(new Action(()=>state.Text=text));}
 /// <summary>
 /// The licence check runs on the calling thread before login; any exception from either step goes
 /// to the caller's catch.
 /// </summary>
 private async Task EnsureAdmin(){AdminLicense.Check();await Task.Run(()=>client.LoginAdmin());}
}
