// Plays Revit's part for the add-in on this machine, and no more: builds a stand-in document from model.json,
// calls App.OnStartup, presses the four buttons through the real command classes on typed commands and raises
// Idling about twice a second. Commands: connect, send, stop, search, view <name>, quit.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorbeBex;

var folder=AppContext.BaseDirectory;
var model=JsonNode.Parse(File.ReadAllText(Path.Combine(folder,"model.json")))!;
// The path and family fields are optional in model.json and default to an empty path and a project
// document.
var document=new Document{Title=(string)model["title"]!,PathName=(string?)model["path"]??"",IsFamilyDocument=(bool?)model["family"]??false};
// Element ids start at 100000 and rise by one for each element, view or type passed to Add, in the
// order model.json lists them, so the first element gets 100000 and the second 100001.
long next=100000;
// Strings are kept as text parameters, numbers as integers with no formatted value.
T Add<T>(T element,JsonNode? node) where T:Element{
 // Gives the element the next id, and takes its name and category name from the node, with an
 // empty string for each one that is missing.
 element.Id=new ElementId(next++);element.Name=(string?)node?["name"]??"";element.Category=new Category{Name=(string?)node?["category"]??""};
 // Only a JSON string becomes a String parameter; every other value kind goes through the int
 // cast.
 foreach(var (name,value) in node?["parameters"]?.AsObject()??[])element.Parameters.Add(value!.GetValueKind()==System.Text.Json.JsonValueKind.String
  ?new Parameter{Definition=new Definition{Name=name},StorageType=StorageType.String,Value=(string)value!}
  :new Parameter{Definition=new Definition{Name=name},StorageType=StorageType.Integer,Value=(int)value!});
 // Putting the element into document.Elements is what lets collectors over this document find it.
 document.Elements.Add(element);return element;}
// Order in model.json matters: a family instance looks up its type among the elements added so
// far, so the type must come first, or First throws InvalidOperationException.
foreach(var node in model["elements"]!.AsArray())
 switch((string)node!["kind"]!){
  case "note":Add(new TextNote{Text=(string)node["text"]!},node);break;
  case "sheet":Add(new ViewSheet{SheetNumber=(string)node["number"]!,ViewType=ViewType.DrawingSheet},node);break;
  case "link":Add(new RevitLinkInstance(),node);break;
  case "type":Add(new FamilySymbol{FamilyName=(string)node["family"]!},node);break;
  case "family instance":
   var symbol=document.Elements.OfType<FamilySymbol>().First(s=>s.FamilyName==(string)node["family"]!&&s.Name==(string)node["type"]!);
   Add(new FamilyInstance{Symbol=symbol},node);break;
  // Any kind not matched above becomes a plain Element that carries only its name, category and
  // parameters.
  default:Add(new Element(),node);break;}
// Enum.Parse needs an exact ViewType member name. A view with no picture keeps Picture null, so
// exporting it writes no file.
foreach(var node in model["views"]!.AsArray())
 Add(new Autodesk.Revit.DB.View{ViewType=Enum.Parse<ViewType>((string)node!["type"]!),Picture=(string?)node["picture"] is {} picture?Path.Combine(folder,picture):null},node);
// ViewSheet derives from View, so the sheets are skipped here; the first other view becomes
// active, and a model with none throws.
document.ActiveView=document.Elements.OfType<Autodesk.Revit.DB.View>().First(v=>v is not ViewSheet);
// familyTypes may be absent. A family parameter is created once per value name across all types,
// always with String storage.
foreach(var node in model["familyTypes"]?.AsArray()??[]){
 var type=new FamilyType{Name=(string)node!["name"]!};
 foreach(var (name,value) in node["values"]!.AsObject()){
  type.Values[name]=(string)value!;
  if(!document.FamilyManager.Parameters.Any(p=>p.Definition.Name==name))document.FamilyManager.Parameters.Add(new FamilyParameter{Definition=new Definition{Name=name},StorageType=StorageType.String});}
 document.FamilyManager.Types.Add(type);}

var ui=new UIApplication{ActiveUIDocument=new UIDocument(document)};
var revit=new UIControlledApplication();var app=new App();
try{app.OnStartup(revit);}
catch(Exception exception){
 // WPF cannot run here, so RibbonImage fails before OnStartup subscribes; make the same subscription it makes.
 Console.WriteLine("WPF cannot load the ribbon icons here ("+exception.GetType().Name+"); subscribing Bridge.Idle as OnStartup does.");
 revit.Idling+=Bridge.Idle;}
Console.WriteLine($"Revit stand-in: {document.Title}, active view {document.ActiveView.Name}. Commands: connect, send, stop, search, view <name>, quit");

// Console input is read on a background thread so the loop below can keep raising Idling while it
// waits; CompleteAdding marks the end of input.
var lines=new BlockingCollection<string>();
new Thread(()=>{while(Console.ReadLine() is {} line)lines.Add(line);lines.CompleteAdding();}){IsBackground=true}.Start();
var data=new ExternalCommandData{Application=ui};string message="";
while(true){
 // TryTake waits up to 500 ms. On a timeout Idling is raised if input is still open; once input
 // has ended and been drained, the line is treated as quit.
 if(!lines.TryTake(out var line,500)){if(!lines.IsCompleted){revit.RaiseIdling(ui);continue;}line="quit";}
 line=line.Trim();
 // Each press builds a new command object. message is shared and overwritten by reference, and any
 // other line, including "view …", gives Cancelled.
 var result=line switch{
  "connect"=>new ConnectCommand().Execute(data,ref message,new ElementSet()),
  "send"=>new SendCommand().Execute(data,ref message,new ElementSet()),
  "stop"=>new StopCommand().Execute(data,ref message,new ElementSet()),
  "search"=>new ReadNativeCommand().Execute(data,ref message,new ElementSet()),
  "quit"=>app.OnShutdown(revit),
  _=>Result.Cancelled};
 if(result==Result.Failed)Console.WriteLine("Failed: "+message);
 if(line=="quit"){Thread.Sleep(1000);break;} // lets Stop's background delete reach the studio
 // A "view" line selects a view by exact name, so "view Level 1" looks for a view named "Level 1",
 // and a sheet can also be chosen here.
 if(line.StartsWith("view ")){
  var view=document.Elements.OfType<Autodesk.Revit.DB.View>().FirstOrDefault(v=>v.Name==line[5..]);
  if(view is null)Console.WriteLine("No view named "+line[5..]);else{document.ActiveView=view;Console.WriteLine("Active view: "+view.Name);}}
 else if(result==Result.Cancelled&&line!="")Console.WriteLine("Commands: connect, send, stop, search, view <name>, quit");
}
