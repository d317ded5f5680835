// Drives the add-in's own classes as Revit joins them, against the studio and browser stand-ins in stubs/.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorbeBex;
using View=Autodesk.Revit.DB.View;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
namespace Tests;

// Runs a class's tests in the order of their names.
public class ByName:ITestCaseOrderer{public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T:ITestCase=>cases.OrderBy(c=>c.TestMethod.Method.Name);}

// Bridge holds static state, so these run one at a time in the order the jobs follow.
[TestCaseOrderer("Tests.ByName","Tests")]
public class Jobs{
 /// <summary>
 /// Server is the studio process, Studio its base URL, Session the file where the tests expect the
 /// saved token, and Picture the JPEG handed to views, taken from the output folder.
 /// </summary>
 static readonly Process Server;static readonly string Studio,Session,Picture=Path.Combine(AppContext.BaseDirectory,"view.jpg");
 /// <summary>
 /// The static constructor points the console at Dialogs, so dialog text lands in Output; Take
 /// locks this writer while it reads and clears.
 /// </summary>
 static readonly HttpClient Http=new();static readonly StringWriter Output=new();static readonly TextWriter Dialogs=TextWriter.Synchronized(Output);
 /// <summary>
 /// One App, one Revit and one Document are shared by every test in Jobs, so a test relies on what
 /// earlier ones left, such as B's token and the views that C and D shared.
 /// </summary>
 static readonly UIControlledApplication Revit=new();static readonly App App=new();static readonly Document Document=new(){Title="Clinic"};
 static readonly ExternalCommandData Data=new(){Application=new UIApplication{ActiveUIDocument=new UIDocument(Document)}};
 // Before Bridge reads them: session.dat and the DPAPI key go to a temp folder, studio and browser to stand-ins.
 static Jobs(){
  // Finds the repository root by walking up parent folders from the output folder until one holds
  // RevitStudio.slnx.
  var root=AppContext.BaseDirectory;while(!File.Exists(Path.Combine(root,"RevitStudio.slnx")))root=Path.GetDirectoryName(root)!;
  var home=Directory.CreateTempSubdirectory("RevitStudioTests").FullName;Session=Path.Combine(home,"AEC Nexus","Revit Studio","session.dat");
  // Binding port 0 makes the system choose a free loopback port; the listener is stopped straight
  // away so the studio process can bind that port.
  var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();Studio="http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
  // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, which is why session.dat is
  // expected under the temp home.
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",home);Environment.SetEnvironmentVariable("AEC_NEXUS_STUDIO_URL",Studio);
  // The stubs folder goes first on PATH, so a program started by name is found there before
  // anywhere else.
  Environment.SetEnvironmentVariable("PATH",Path.Combine(root,"stubs")+Path.PathSeparator+Environment.GetEnvironmentVariable("PATH"));
  // Takes the first Studio.dll under the studio's bin folder, so that project must be built; with
  // none the index throws.
  var dll=Directory.GetFiles(Path.Combine(root,"stubs","Studio","bin"),"Studio.dll",SearchOption.AllDirectories)[0];
  // Standard output is read asynchronously so a full pipe cannot block the studio.
  Server=Process.Start(new ProcessStartInfo("dotnet",[dll,"--urls",Studio]){RedirectStandardOutput=true})!;Server.BeginOutputReadLine();
  AppDomain.CurrentDomain.ProcessExit+=(_,_)=>Server.Kill();
  // Polls /studio every 200 ms until the server answers, with no limit on the wait.
  while(true)try{Page("/studio");break;}catch{Thread.Sleep(200);}
  Console.SetOut(Dialogs);
  // WPF cannot load the ribbon icons here, so make the Idling subscription that OnStartup makes after them.
  try{App.OnStartup(Revit);}catch(Exception){Revit.Idling+=Bridge.Idle;}
 }
 /// <summary>
 /// Blocks on the GET, and throws HttpRequestException for a status other than success.
 /// </summary>
 static string Page(string path)=>Http.GetStringAsync(Studio+path).Result;
 /// <summary>
 /// message starts empty, and Data is used unless other command data is given.
 /// </summary>
 static Result Press(IExternalCommand command,out string message,ExternalCommandData? data=null){message="";return command.Execute(data??Data,ref message,new ElementSet());}
 /// <summary>
 /// Returns everything written since the previous Take and clears it.
 /// </summary>
 static string Take(){lock(Dialogs){var shown=Output.ToString();Output.GetStringBuilder().Clear();return shown;}}
 // Raises Idling as Revit does when it has nothing to do, until done holds for the dialogs shown meanwhile.
 static void Until(Func<string,bool> done){
  // Raises Idling every 250 ms for up to 30 s. shown keeps everything since the call began, so
  // done sees all of it, and on a timeout the exception message carries it.
  var shown="";for(var end=DateTime.Now.AddSeconds(30);DateTime.Now<end;Thread.Sleep(250)){Revit.RaiseIdling(Data.Application);shown+=Take();if(done(shown))return;}
  throw new TimeoutException(shown);}
 /// <summary>
 /// The press result is ignored; a send's effect is checked only after later Idling calls, through
 /// Until.
 /// </summary>
 static void Send(View view){Document.ActiveView=view;Press(new SendCommand(),out _);}

 /// <summary>
 /// The first Take clears whatever startup wrote, so the next Take holds only this press's dialog.
 /// </summary>
 [Fact] public void A_WithoutTokenSendAndSearchAreRefusedAndAServerErrorBecomesTheNotice(){
  Take();Press(new SendCommand(),out _);
  Assert.Contains("approve the connection in your browser first.",Take());
  // Empty command data has no active UI document, which gives the refusal about opening a project
  // or family.
  Assert.Equal(Result.Failed,Press(new ReadNativeCommand(),out var message,new ExternalCommandData()));Assert.Equal("Open an RVT project or RFA family first.",message);
  Assert.Equal(Result.Failed,Press(new ReadNativeCommand(),out message));Assert.Equal("Choose Connect to Web Studio and sign in to AEC Nexus first.",message);
  // Send restores a token the studio does not know from session.dat; the studio's 401 detail is shown.
  Directory.CreateDirectory(Path.GetDirectoryName(Session)!);File.WriteAllBytes(Session,ProtectedData.Protect("unknown"u8.ToArray(),null,DataProtectionScope.CurrentUser));
  Send(new(){Name="Level 1",ViewType=ViewType.FloorPlan,Picture=Picture});
  Until(shown=>shown.Contains("Studio does not know this connection."));
 }
 [Fact] public void B_ConnectPairsAndKeepsTheToken(){
  Press(new ConnectCommand(),out _);
  Until(shown=>shown.Contains("AEC Nexus Studio: Connected."));
  using var request=new HttpRequestMessage(HttpMethod.Get,Studio+"/api/desktop/views/any/request");
  // Decrypts session.dat and sends its token as a bearer header; 200 rather than 401 shows the
  // studio approved the token the add-in kept.
  request.Headers.Authorization=new("Bearer",Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Session),null,DataProtectionScope.CurrentUser)));
  Assert.Equal(HttpStatusCode.OK,Http.Send(request).StatusCode);
 }
 [Fact] public void C_SendSharesTheViewAndAnswersTheStudiosRequest(){
  Send(new(){Name="Level 1",ViewType=ViewType.FloorPlan,Picture=Picture});
  // A FloorPlan view is expected to appear with the kind "plan".
  Until(_=>Page("/studio").Contains("Level 1 (plan)"));
  // The view's source id is read from the action of its fresh-copy form.
  var source=Regex.Match(Page("/studio"),"/studio/request/([^\"]+)").Groups[1].Value;
  // Posts as the page's button does and reads the new request id from the reply.
  string Ask()=>Regex.Match(Http.PostAsync(Studio+"/studio/request/"+source,null).Result.Content.ReadAsStringAsync().Result,"request ([0-9a-f-]+)").Groups[1].Value;
  var asked=Ask();Until(_=>Page("/studio").Contains("Answers request: "+asked));
  // A studio slower than the client's 25 s timeout pauses sharing with a notice, and the next send polls again.
  Process.Start("kill",["-STOP",Server.Id+""])!.WaitForExit();Thread.Sleep(30000);Process.Start("kill",["-CONT",Server.Id+""])!.WaitForExit();
  Until(shown=>shown.Contains("Studio connection paused"));
  Send(Document.ActiveView);asked=Ask();Until(_=>Page("/studio").Contains("Answers request: "+asked));
 }
 [Fact] public void D_ViewsAreRefusedOrMappedToKinds(){
  // A schedule, a project browser and a view template are each expected to be refused with the
  // same notice.
  foreach(var view in new View[]{new(){ViewType=ViewType.Schedule},new(){ViewType=ViewType.ProjectBrowser},new(){ViewType=ViewType.FloorPlan,IsTemplate=true}})
  {Send(view);Until(shown=>shown.Contains("Open a 3D view, plan, elevation, section or sheet first."));}
  // An export that writes no JPEG, and one over 5,000,000 bytes.
  Send(new(){ViewType=ViewType.Section});Until(shown=>shown.Contains("Sequence contains no elements"));
  // 5,000,001 bytes, one byte over the limit in the comment above.
  var large=Path.Combine(Path.GetTempPath(),"large-view.jpg");File.WriteAllBytes(large,new byte[5000001]);
  Send(new(){ViewType=ViewType.Section,Picture=large});Until(shown=>shown.Contains("The exported view is too large."));
  // Each view is named after its type, so the page shows, for example, "Elevation (elevation)"; a
  // sheet is expected with the kind "perspective".
  foreach(var (type,kind) in new[]{(ViewType.CeilingPlan,"plan"),(ViewType.Elevation,"elevation"),(ViewType.Section,"section"),(ViewType.DrawingSheet,"perspective")})
  {Send(new(){Name=type.ToString(),ViewType=type,Picture=Picture});Until(_=>Page("/studio").Contains($"{type} ({kind})"));}
 }
 [Fact] public void E_DisconnectRemovesTheView(){
  // Relies on the sections left on the page by C and D.
  Assert.Contains("<section>",Page("/studio"));
  Press(new StopCommand(),out _);Until(_=>!Page("/studio").Contains("<section>"));
 }
 [Fact] public void F_SearchModelUploadsTheSnapshot(){
  // Adds note 7 to the shared document, whose title "Clinic" is expected to appear as Clinic.rvt.
  Document.Elements.Add(new TextNote{Id=new(7),Text="Fire exit"});
  Assert.Equal(Result.Succeeded,Press(new ReadNativeCommand(),out _));
  Until(_=>Page("/assistant") is var page&&page.Contains("Clinic.rvt")&&page.Contains("Text: Fire exit"));
 }
 [Fact] public void G_AfterShutdownIdlesNoLongerActOnASend(){
  App.OnShutdown(Revit);Send(new(){Name="After shutdown",ViewType=ViewType.ThreeD,Picture=Picture});
  // Eight Idling calls 250 ms apart give the add-in about 2 s in which it could act on the send.
  for(int i=0;i<8;i++){Revit.RaiseIdling(Data.Application);Thread.Sleep(250);}
  Assert.DoesNotContain("After shutdown",Page("/studio"));
 }
}

/// <summary>
/// These tests call NativeReader directly on documents built in memory and need no studio.
/// </summary>
public class Reader{
 /// <summary>
 /// Serializing the snapshot to a JsonNode lets the tests read its fields by their JSON names.
 /// </summary>
 static JsonNode Read(Document document)=>JsonSerializer.SerializeToNode(NativeReader.Read(document))!;
 /// <summary>
 /// text becomes ValueString, the formatted value that AsValueString returns.
 /// </summary>
 static Parameter Value(string name,StorageType type,object? value,string? text=null)=>new(){Definition=new(){Name=name},StorageType=type,Value=value,ValueString=text};

 [Fact] public void StartEmbedsTheEightRibbonIcons(){
  var names=typeof(App).Assembly.GetManifestResourceNames();
  // Four icons in two sizes make the eight resource names.
  foreach(var icon in new[]{"connect","send","disconnect","search"})foreach(var size in new[]{16,32})Assert.Contains($"DorbeBex.Icons.{icon}-{size}.png",names);
 }
 [Fact] public void ItemsHoldNoteSheetFamilyAndParameterTextAndSkipLinks(){
  var symbol=new FamilySymbol{Id=new(1),Name="900 x 2100",FamilyName="Single Door",Category=new(){Name="Doors"}};
  var door=new FamilyInstance{Id=new(2),Name="900 x 2100",Symbol=symbol,Category=new(){Name="Doors"}};
  door.Parameters.AddRange([Value("Mark",StorageType.String,"D1"),Value("Width",StorageType.Double,0.9,"900 mm"),Value("Level",StorageType.ElementId,new ElementId(311)),
   Value("Count",StorageType.Integer,3),Value("Comments",StorageType.String,null),Value("Unused",StorageType.None,"x")]);
  var document=new Document{Title="Clinic"};
  document.Elements.AddRange([symbol,door,new TextNote{Id=new(3),Text="Fire exit"},new ViewSheet{Id=new(4),Name="Plans",SheetNumber="A101"},new RevitLinkInstance{Id=new(5)}]);
  var items=Read(document)["items"]!.AsArray().Select(item=>(string)item!["id"]!+" "+(string)item["text"]!);
  // As expected here, Width shows its formatted "900 mm", Level the id 311 and Count 3, while the
  // null Comments, the None-typed Unused and link 5 are left out; note and sheet categories read
  // TextNote and ViewSheet.
  Assert.Equal(["1 Category: Doors\nFamily: Single Door","2 Category: Doors\nFamily: Single Door; Type: 900 x 2100\nMark: D1\nWidth: 900 mm\nLevel: 311\nCount: 3",
   "3 Category: TextNote\nText: Fire exit","4 Category: ViewSheet\nSheet: A101 Plans"],items);
 }
 [Fact] public void TheItemLimitTruncatesAndLeavesOutFamilyTypes(){
  var document=new Document{Title="Door",IsFamilyDocument=true};document.FamilyManager.Types.Add(new(){Name="Wide"});
  // 10,001 elements, one over the 10,000 items expected, so the limit is reached before the family
  // type "Wide" could be added.
  for(int i=0;i<10001;i++)document.Elements.Add(new Element{Id=new(i)});
  var snapshot=Read(document);
  Assert.Equal(10000,snapshot["items"]!.AsArray().Count);Assert.True((bool)snapshot["truncated"]!);
 }
 [Fact] public void FamilyTypesUnsavedNamesAndTheSourceId(){
  var family=new Document{Title="Door",IsFamilyDocument=true};family.Elements.Add(new Element{Id=new(1)});
  family.FamilyManager.Parameters.Add(new(){Definition=new(){Name="Width"},StorageType=StorageType.Double});
  foreach(var (name,width) in new[]{("Narrow","800 mm"),("Wide","1000 mm")}){var type=new FamilyType{Name=name};type.Values["Width"]=width;family.FamilyManager.Types.Add(type);}
  var snapshot=Read(family);var items=snapshot["items"]!.AsArray();
  // Family types get ids "family-type:" plus their position, counted from 1 in FamilyManager.Types
  // order.
  Assert.Equal(["1","family-type:1","family-type:2"],items.Select(item=>(string)item!["id"]!));
  Assert.Equal("Family type: Wide\nWidth: 1000 mm",(string)items[2]!["text"]!);
  // The name is the title with .rfa for a family document and .rvt otherwise.
  Assert.Equal("Door.rfa",(string)snapshot["document_name"]!);Assert.Equal("Door.rvt",(string)Read(new(){Title="Door"})["document_name"]!);
  // The same document gives the same source id each time; another document another.
  Assert.Equal((string)snapshot["source_id"]!,(string)Read(family)["source_id"]!);Assert.NotEqual((string)snapshot["source_id"]!,(string)Read(new(){Title="Window",IsFamilyDocument=true})["source_id"]!);
 }
}
