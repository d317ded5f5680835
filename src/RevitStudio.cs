/*
 * Adds a ribbon panel whose buttons pair Revit with an online studio account, push the active view
 * as a JPEG, stop sharing, or upload a text snapshot of the model. Pairing runs on a background
 * task that polls until the browser approves, then keeps the token in memory and on disk,
 * encrypted for the current Windows user. Background tasks do not call the Revit API. They leave a
 * request id in pending or a message in notice, and the Idling handler picks these up on Revit's
 * thread, exports the view and hands the bytes to an async upload. The working and connecting
 * flags, swapped with Interlocked, allow at most one export and one pairing run at a time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace DorbeBex
{
public class App:IExternalApplication{
 public Result OnStartup(UIControlledApplication app){
   var panel=app.CreateRibbonPanel("AEC Nexus Studio");
   var assembly=Assembly.GetExecutingAssembly().Location;
   panel.AddItem(RibbonButton("AECStudioConnect","Connect to\nWeb Studio",assembly,typeof(ConnectCommand),"connect"));
   panel.AddItem(RibbonButton("AECStudioSend","Send active\nview",assembly,typeof(SendCommand),"send"));
   panel.AddItem(RibbonButton("AECStudioStop","Disconnect\nStudio",assembly,typeof(StopCommand),"disconnect"));
   panel.AddItem(RibbonButton("AECAssistantRead","Search model\nin Assistant",assembly,typeof(ReadNativeCommand),"search"));
   // The Idling handler is the only place queued exports and notices are acted on, so without this
   // subscription Send would queue work that never runs.
   app.Idling += Bridge.Idle; return Result.Succeeded;}
 public Result OnShutdown(UIControlledApplication app){app.Idling -= Bridge.Idle;Bridge.Stop();return Result.Succeeded;}
 static PushButtonData RibbonButton(string id,string label,string assembly,Type command,string icon)
 {var button=new PushButtonData(id,label,assembly,command.FullName);
  button.Image=RibbonImage(icon,16);button.LargeImage=RibbonImage(icon,32);return button;}
 static System.Windows.Media.ImageSource RibbonImage(string icon,int size)
 {
  // The resource name is built from icon and size, e.g. "send" and 32 give
  // DorbeBex.Icons.send-32.png; a missing resource throws and stops OnStartup.
  using var stream=typeof(App).Assembly.GetManifestResourceStream(
   $"DorbeBex.Icons.{icon}-{size}.png")
   ?? throw new InvalidOperationException($"Missing ribbon icon: {icon}-{size}.png");
  var bitmap=new BitmapImage();
  bitmap.BeginInit();
  // OnLoad reads the whole stream during EndInit, so the using block can dispose it on return;
  // Freeze makes the bitmap immutable and usable from other threads.
  bitmap.CacheOption=BitmapCacheOption.OnLoad;
  bitmap.StreamSource=stream;
  bitmap.EndInit();bitmap.Freeze();
  return bitmap;
 }
}
[Transaction(TransactionMode.Manual)]
public class ConnectCommand:IExternalCommand{public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){Bridge.Connect();return Result.Succeeded;}}
[Transaction(TransactionMode.Manual)]
public class SendCommand:IExternalCommand{public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){Bridge.Send();return Result.Succeeded;}}
[Transaction(TransactionMode.Manual)]
public class StopCommand:IExternalCommand{public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){Bridge.Stop();return Result.Succeeded;}}
static class Bridge
{
 // AEC_NEXUS_STUDIO_URL points the add-in at another studio, such as the stand-in on this machine.
 static readonly string Base=Environment.GetEnvironmentVariable("AEC_NEXUS_STUDIO_URL")??"https://studio-api.example";
 /// <summary>
 /// The 25 second timeout applies to every Call, including each pairing and request poll.
 /// </summary>
 static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(25)};
 static readonly string Store=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AEC Nexus","Revit Studio");
 /// <summary>
 /// source is random for each Revit session and names this session's view slot on the server. For
 /// pending, null means nothing is queued and an empty string means a send started locally with no
 /// server request id.
 /// </summary>
 static string source=Guid.NewGuid().ToString();static string? token;static string? pending;static string? notice;
 /// <summary>
 /// enabled is volatile because the poll task clears it while the Idling handler reads it.
 /// </summary>
 static int working,connecting;static volatile bool enabled;
 static CancellationTokenSource? lifetime;
 static void Open(string url){Process.Start(new ProcessStartInfo{FileName=url,UseShellExecute=true});}
 /// <summary>
 /// Adds the bearer token when auth is set and throws before sending if there is none. The reply is
 /// parsed even on failure, so the server's detail text becomes the exception message.
 /// </summary>
 static async Task<JsonObject> Call(HttpMethod method,string path,object? body=null,bool auth=true,CancellationToken cancel=default){
  using var request=new HttpRequestMessage(method,Base+path);
  if(auth)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token??throw new InvalidOperationException("Connect to Web Studio first."));
  if(body is not null)request.Content=JsonContent.Create(body);
  using var response=await Http.SendAsync(request,cancel);var data=JsonSerializer.Deserialize<JsonObject>(await response.Content.ReadAsStringAsync(cancel))??[];
  if(!response.IsSuccessStatusCode)throw new InvalidOperationException(data["detail"]?.ToString()??"Studio could not complete the request.");
  return data;
 }
 public static void Connect(){
  // Exchange returns the previous value, so a second click while pairing is under way returns at
  // once.
  if(Interlocked.Exchange(ref connecting,1)!=0)return;
  Task.Run(async()=>{
   try{
    Directory.CreateDirectory(Store);
    var pair=await Call(HttpMethod.Post,"/api/desktop/start",new{},false);
    string code=pair["code"]!.ToString();
    // The code must be exactly eight uppercase hex characters before it is placed in the browser
    // URL.
    if(!Regex.IsMatch(code,"^[A-F0-9]{8}$"))throw new Exception("Invalid connection code.");
    Open(Base+"/connect?code="+code+"&application=Revit");
    // 150 polls 4 seconds apart allow about ten minutes for approval before the timeout message.
    for(int i=0;i<150;i++){
     await Task.Delay(4000);
     var poll=await Call(HttpMethod.Post,"/api/desktop/poll",new{device_secret=pair["device_secret"]!.ToString()},false);
     // DPAPI with CurrentUser scope means only the same Windows user can unprotect session.dat;
     // the notice is shown on the next idle.
     if(poll["state"]?.ToString()=="approved"){token=poll["token"]!.ToString();File.WriteAllBytes(Path.Combine(Store,"session.dat"),ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser));notice="Connected. Open a 3D view, plan, elevation or section, then choose Send active view. Only that drawing view and its name are sent to your Studio account.";return;}
    }throw new Exception("Connection timed out. Choose Connect to Web Studio again.");
   }catch(Exception exception){notice=exception.Message;}finally{Interlocked.Exchange(ref connecting,0);}});
 }
 public static void Send(){
  try{
   // Restores the token from session.dat after a restart; an Unprotect failure lands in the catch
   // and is shown as a dialog.
   if(token is null && File.Exists(Path.Combine(Store,"session.dat")))token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Store,"session.dat")),null,DataProtectionScope.CurrentUser));
   // An empty string in pending marks a local request, which Publish sends with a null request_id.
   if(token is null)TaskDialog.Show("AEC Nexus Studio","Choose Connect to Web Studio and approve the connection in your browser first.");else {enabled=true;Interlocked.Exchange(ref pending,"");}
  }catch(Exception exception){TaskDialog.Show("AEC Nexus Studio",exception.Message);}
 }
 public static void Idle(object? sender,IdlingEventArgs args)
 {
  // Taking and clearing the notice in one step shows each message only once.
  var message=Interlocked.Exchange(ref notice,null);
  if(message is not null)TaskDialog.Show("AEC Nexus Studio",message);
  // While an upload is in flight this returns early and leaves pending in place for a later idle.
  if(!enabled||working!=0||sender is not UIApplication application)return;
  var request=Interlocked.Exchange(ref pending,null);if(request is null)return;
  // If another thread claimed working after the check above, the request is put back instead of
  // being lost.
  if(Interlocked.Exchange(ref working,1)!=0){pending=request;return;}
  string? folder=null;
  try{
   var document=application.ActiveUIDocument?.Document??throw new InvalidOperationException("Open a Revit drawing view first.");
   var view=document.ActiveView;
   // Sheets pass this check and, like 3D views, fall through to the "perspective" kind below; a
   // FloorPlan maps to "plan".
   if(view.IsTemplate||view.ViewType is ViewType.Schedule or ViewType.ProjectBrowser or ViewType.SystemBrowser)
    throw new InvalidOperationException("Open a 3D view, plan, elevation, section or sheet first.");
   string name=view.Name;
   string kind=view.ViewType switch{ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan=>"plan",ViewType.Elevation=>"elevation",ViewType.Section=>"section",_=>"perspective"};
   // A fresh temp folder means Single below finds only this export's file; the finally block
   // deletes it.
   folder=Path.Combine(Path.GetTempPath(),"ZensaLixView-"+Guid.NewGuid());Directory.CreateDirectory(folder);
   using var options=new ImageExportOptions{ExportRange=ExportRange.CurrentView,FilePath=Path.Combine(folder,"view.jpg"),ZoomType=ZoomFitType.FitToPage,PixelSize=2048,HLRandWFViewsFileType=ImageFileType.JPEGLossless,ShadowViewsFileType=ImageFileType.JPEGLossless};
   document.ExportImage(options);
   // Single throws if the export wrote no JPEG or several, and the catch turns that into a notice.
   var bytes=File.ReadAllBytes(Directory.GetFiles(folder,"*.jpg").Single());
   if(bytes.Length>5000000)throw new InvalidOperationException("The exported view is too large. Reduce view detail and send again.");
   // Publish continues after Idle returns and releases working in its own finally; the catch here
   // releases it only when Publish was never reached.
   Publish(bytes,name,kind,request);
  }catch(Exception exception){notice=exception.Message;Interlocked.Exchange(ref working,0);}
  finally{if(folder is not null&&Directory.Exists(folder))Directory.Delete(folder,true);}
 }
 static async Task Publish(byte[] bytes,string name,string kind,string? request)
 {
  try{
   await Call(HttpMethod.Post,"/api/desktop/views",new{source_id=source,application="Revit",view_name=name,view_type=kind,image=Convert.ToBase64String(bytes),request_id=string.IsNullOrEmpty(request)?null:request});
  // If Stop ran during the upload, the view just posted is deleted again. The first successful
  // publish starts the request poll and opens the studio page once.
  if(!enabled){await Call(HttpMethod.Delete,"/api/desktop/views/"+source);return;}   if(lifetime is null){lifetime=new();_=Poll(lifetime.Token);Open(Base+"/studio");}
  }catch(Exception exception){notice=exception.Message;}finally{Interlocked.Exchange(ref working,0);}
 }
 /// <summary>
 /// Every 4 seconds this asks the server for a pending request and queues any id it finds while no
 /// export is running. Any error other than Stop's cancellation, a timeout included, disables sending and clears lifetime, so
 /// the next publish starts a new poll.
 /// </summary>
 static async Task Poll(CancellationToken cancel){
  try{
   while(!cancel.IsCancellationRequested){
    await Task.Delay(4000,cancel);
    var data=await Call(HttpMethod.Get,"/api/desktop/views/"+source+"/request",null,true,cancel);
    string? found=data["request_id"]?.ToString();
    if(found is not null&&working==0)Interlocked.Exchange(ref pending,found);
   }
  }catch(OperationCanceledException) when(cancel.IsCancellationRequested){}
  catch(Exception exception){enabled=false;lifetime=null;notice="Studio connection paused: "+exception.Message;}
 }
 public static void Stop(){
  // Cancelling lifetime makes the Delay or the call in Poll throw OperationCanceledException,
  // which ends the loop quietly.
  enabled=false;pending=null;lifetime?.Cancel();lifetime=null;
  // The server-side view is removed in the background, and any failure is ignored.
  if(token is not null)_=Task.Run(async()=>{try{await Call(HttpMethod.Delete,"/api/desktop/views/"+source);}catch{}});
 }
 public static void ReadNative(Document doc)
 {
  if(token is null&&File.Exists(Path.Combine(Store,"session.dat")))token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Store,"session.dat")),null,DataProtectionScope.CurrentUser));
  if(token is null)throw new InvalidOperationException("Choose Connect to Web Studio and sign in to AEC Nexus first.");
  // The snapshot is read on the command's thread because the Revit API is used there; only the
  // upload runs in the background.
  var snapshot=NativeReader.Read(doc);
  _=Task.Run(async()=>{
   try{
    await Call(HttpMethod.Post,"/api/desktop/assistant/native-documents",snapshot);
    Open(Base+"/assistant#native-documents");
    notice="Model text, parameters, families and sheet information are available in Assistant for 24 hours. No project changes or AI charges. Resend after editing. Linked models and geometry are excluded.";
   }catch(Exception exception){notice=exception.Message;}
  });
 }
}
public record NativeItem(string id,string kind,string name,string text);
public static class NativeReader
{
 /// <summary>
 /// The OR of the type and non-type filters collects every element and element type. Each becomes
 /// one item whose text holds its category, sheet, family or note fields and its parameter values.
 /// </summary>
 public static object Read(Document doc)
 {
  var items=new List<NativeItem>();bool truncated=false;int bytes=0;
  foreach(var element in new FilteredElementCollector(doc).WherePasses(
   new LogicalOrFilter(new ElementIsElementTypeFilter(false),
   new ElementIsElementTypeFilter(true))))
  {
   if(element is RevitLinkInstance)continue;
   // Limits are checked before each item is added, so the last item can pass them: at 699,990 plus
   // a 4,000 character item the total is 703,990, and the next element sets truncated.
   if(items.Count>=10000||bytes>700000){truncated=true;break;}
   string name=element.Name??"",kind=element.Category?.Name??element.GetType().Name;
   var text=new StringBuilder("Category: "+kind);
   if(element is TextNote note)text.Append("\nText: "+note.Text);
   if(element is ViewSheet sheet)text.Append("\nSheet: "+sheet.SheetNumber+" "+sheet.Name);
   if(element is FamilySymbol symbol)text.Append("\nFamily: "+symbol.FamilyName);
   if(element is FamilyInstance instance)text.Append("\nFamily: "+instance.Symbol.FamilyName+"; Type: "+instance.Symbol.Name);
   foreach(Parameter p in element.Parameters){
    // The parameter loop stops once the text exceeds 4500 characters; Cut later caps it at 5000.
    if(text.Length>4500)break;if(!p.HasValue||p.StorageType==StorageType.None)continue;
    // Strings are read raw and other values are formatted with units. Element ids and integers
    // fall back to their plain numbers when no formatted value exists.
    string?value=p.StorageType==StorageType.String?p.AsString():p.AsValueString();
    if(value is null&&p.StorageType==StorageType.ElementId)value=p.AsElementId().Value.ToString();
    if(value is null&&p.StorageType==StorageType.Integer)value=p.AsInteger().ToString();
    if(!string.IsNullOrWhiteSpace(value))text.Append("\n"+p.Definition.Name+": "+value);
   }
   var item=new NativeItem(element.Id.Value.ToString(),Cut(kind,100),Cut(name,500),Cut(text.ToString(),5000));
   // bytes counts characters of each item's JSON, not encoded bytes.
   bytes+=JsonSerializer.Serialize(item).Length;items.Add(item);
  }
  // Family documents add one item per family type, with values read through FamilyManager, unless
  // element reading was already truncated.
  if(doc.IsFamilyDocument&&!truncated)
   foreach(FamilyType type in doc.FamilyManager.Types)
   {
    var text=new StringBuilder("Family type: "+type.Name);
    foreach(FamilyParameter p in doc.FamilyManager.Parameters){
     if(text.Length>4500)break;
     string? value=p.StorageType==StorageType.String?type.AsString(p):type.AsValueString(p);
     if(value is not null)text.Append("\n"+p.Definition.Name+": "+value);
    }
    if(items.Count>=10000||bytes>700000){truncated=true;break;}
    // Family types get ids from the running item count, e.g. "family-type:42".
    var item=new NativeItem("family-type:"+items.Count,"family type",Cut(type.Name,500),Cut(text.ToString(),5000));
    items.Add(item);bytes+=JsonSerializer.Serialize(item).Length;
   }
  // An unsaved document has an empty PathName, so the name comes from the title plus an extension
  // chosen by document kind.
  string file=string.IsNullOrEmpty(doc.PathName)?doc.Title+(doc.IsFamilyDocument?".rfa":".rvt"):Path.GetFileName(doc.PathName);
  // Hashing path and title and taking the first 16 bytes as a Guid gives the same source id each
  // time the same document is resent.
  var hash=SHA256.HashData(Encoding.UTF8.GetBytes(doc.PathName+"|"+doc.Title));var identifier=new Guid(hash.AsSpan(0,16));
  return new{source_id=identifier.ToString(),application="Revit",document_name=file,items,truncated};
 }
 /// <summary>
 /// Returns the string unchanged when it fits; otherwise it keeps the first max characters.
 /// </summary>
 internal static string Cut(string s,int max)=>s.Length<=max?s:s[..max];
}
[Transaction(TransactionMode.ReadOnly)]
public class ReadNativeCommand:IExternalCommand{
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){
  // Errors are returned through message with Result.Failed, so Revit reports them to the user.
  try{var doc=data.Application.ActiveUIDocument?.Document??throw new InvalidOperationException("Open an RVT project or RFA family first.");
   Bridge.ReadNative(doc);return Result.Succeeded;}catch(Exception exception){message=exception.Message;return Result.Failed;}
 }
}
}
