// Stand-in for Revit's API (RevitAPI.dll, RevitAPIUI.dll), which is not rebuilt here: only the members that
// src/RevitStudio.cs calls, with setters, Elements and RaiseIdling so that a host (the example, the tests) can
// build a document and play Revit's part. ExportImage is no renderer: it copies the picture the host gave the view.
using System.Collections;
using System.IO;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
namespace Autodesk.Revit.Attributes{
public enum TransactionMode{Manual,ReadOnly}
[AttributeUsage(AttributeTargets.Class)]public class TransactionAttribute(TransactionMode mode):Attribute{public TransactionMode Mode=>mode;}
}
namespace Autodesk.Revit.DB{
public class ElementId(long value){public long Value=>value;}
public class Category{public string Name{get;set;}="";}
public class Definition{public string Name{get;set;}="";}
public enum StorageType{None,Integer,Double,String,ElementId}
public class Parameter{public Definition Definition{get;set;}=new();public StorageType StorageType{get;set;}public object? Value{get;set;}public string? ValueString{get;set;}
 public bool HasValue=>Value is not null;public string? AsString()=>Value as string;public string? AsValueString()=>ValueString;public int AsInteger()=>(int)Value!;public ElementId AsElementId()=>(ElementId)Value!;}
public class Element{public string Name{get;set;}="";public Category? Category{get;set;}public ElementId Id{get;set;}=new(0);public List<Parameter> Parameters{get;}=[];}
public class ElementType:Element{}
public class FamilySymbol:ElementType{public string FamilyName{get;set;}="";}
public class FamilyInstance:Element{public FamilySymbol Symbol{get;set;}=new();}
public class TextNote:Element{public string Text{get;set;}="";}
public class RevitLinkInstance:Element{}
public enum ViewType{FloorPlan,CeilingPlan,Elevation,ThreeD,Schedule,DrawingSheet,ProjectBrowser,Section,EngineeringPlan,AreaPlan,SystemBrowser}
// Picture is the host's: the JPEG that ExportImage writes for this view, or null for none.
public class View:Element{public ViewType ViewType{get;set;}public bool IsTemplate{get;set;}public string? Picture{get;set;}}
public class ViewSheet:View{public string SheetNumber{get;set;}="";}
public class ElementSet{}
public abstract class ElementFilter{internal abstract bool Passes(Element element);}
public class ElementIsElementTypeFilter(bool inverted):ElementFilter{internal override bool Passes(Element element)=>element is ElementType!=inverted;}
public class LogicalOrFilter(ElementFilter first,ElementFilter second):ElementFilter{internal override bool Passes(Element element)=>first.Passes(element)||second.Passes(element);}
public class FilteredElementCollector(Document document):IEnumerable<Element>{
 ElementFilter? filter;
 public FilteredElementCollector WherePasses(ElementFilter elementFilter){filter=elementFilter;return this;}
 /// <summary>
 /// With no WherePasses call this enumerates every element of the document, where Revit throws
 /// because a collector needs a filter before it is iterated; WherePasses here also replaces an
 /// earlier filter instead of adding to it.
 /// </summary>
 public IEnumerator<Element> GetEnumerator()=>document.Elements.Where(element=>filter?.Passes(element)??true).GetEnumerator();
 IEnumerator IEnumerable.GetEnumerator()=>GetEnumerator();}
public enum ExportRange{CurrentView}
public enum ZoomFitType{FitToPage}
public enum ImageFileType{JPEGLossless}
public class ImageExportOptions:IDisposable{public ExportRange ExportRange{get;set;}public string FilePath{get;set;}="";public ZoomFitType ZoomType{get;set;}public int PixelSize{get;set;}
 public ImageFileType HLRandWFViewsFileType{get;set;}public ImageFileType ShadowViewsFileType{get;set;}public void Dispose(){}}
public class FamilyParameter{public Definition Definition{get;set;}=new();public StorageType StorageType{get;set;}}
// Values holds the host's value of each family parameter by name.
public class FamilyType{public string Name{get;set;}="";public Dictionary<string,string> Values{get;}=[];
 public string? AsString(FamilyParameter parameter)=>Values.GetValueOrDefault(parameter.Definition.Name);public string? AsValueString(FamilyParameter parameter)=>AsString(parameter);}
public class FamilyManager{public List<FamilyType> Types{get;}=[];public List<FamilyParameter> Parameters{get;}=[];}
public class Document{public string Title{get;set;}="";public string PathName{get;set;}="";public bool IsFamilyDocument{get;set;}public FamilyManager FamilyManager{get;}=new();
 public List<Element> Elements{get;}=[];public View ActiveView{get;set;}=new();
 public void ExportImage(ImageExportOptions options){if(ActiveView.Picture is {} picture)File.Copy(picture,Path.ChangeExtension(options.FilePath,".jpg"));}}
}
namespace Autodesk.Revit.UI.Events{public class IdlingEventArgs:EventArgs{}}
namespace Autodesk.Revit.UI{
public enum Result{Succeeded,Failed,Cancelled}
public interface IExternalApplication{Result OnStartup(UIControlledApplication application);Result OnShutdown(UIControlledApplication application);}
public interface IExternalCommand{Result Execute(ExternalCommandData commandData,ref string message,ElementSet elements);}
public class UIDocument(Document document){public Document Document=>document;}
public class UIApplication{public UIDocument? ActiveUIDocument{get;set;}}
public class ExternalCommandData{public UIApplication Application{get;set;}=new();}
public class PushButtonData(string name,string text,string assemblyName,string className){
 public string Name=>name;public string Text=>text;public string AssemblyName=>assemblyName;public string ClassName=>className;public ImageSource? Image{get;set;}public ImageSource? LargeImage{get;set;}}
public class RibbonPanel(string name){public string Name=>name;public List<PushButtonData> Items{get;}=[];public void AddItem(PushButtonData item)=>Items.Add(item);}
public class UIControlledApplication{
 /// <summary>
 /// The panel returned is not kept or shown anywhere, where Revit adds it to the Add-Ins tab.
 /// </summary>
 public RibbonPanel CreateRibbonPanel(string name)=>new(name);
 public event EventHandler<IdlingEventArgs>? Idling;
 // Called by the host when it has nothing to do, as Revit raises Idling, with the UIApplication as sender.
 public void RaiseIdling(UIApplication application)=>Idling?.Invoke(application,new IdlingEventArgs());}
/// <summary>
/// Writes the title and instruction to the console and returns at once, where Revit shows a modal
/// dialog that waits for the user.
/// </summary>
public static class TaskDialog{public static void Show(string title,string mainInstruction)=>Console.WriteLine(title+": "+mainInstruction);}
}
