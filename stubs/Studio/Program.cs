// Stand-in for the AEC Nexus web studio, which is not rebuilt here: a minimal API written from the calls in
// src/RevitStudio.cs, its state in memory. Give the loopback address with --urls http://127.0.0.1:PORT (or
// ASPNETCORE_URLS). GET /connect stands for signing in and choosing Approve; /studio shows the shared views,
// where a fresh copy of each can be asked for, and /assistant the model snapshots.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
var app=WebApplication.CreateBuilder(args).Build();
var codes=new ConcurrentDictionary<string,string>();    // device secret → pairing code
var approved=new ConcurrentDictionary<string,string>(); // device secret → token
var views=new ConcurrentDictionary<string,JsonObject>(); var requests=new ConcurrentDictionary<string,string>(); var documents=new ConcurrentDictionary<string,JsonObject>();
IResult Fail(int status,string detail)=>Results.Json(new{detail},statusCode:status);
IResult Done()=>Results.Json(new{ok=true});
string Random(int bytes)=>Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
string E(object? value)=>WebUtility.HtmlEncode(value?.ToString()??"");
IResult Page(string title,string body)=>Results.Content($"<!doctype html><title>{title}</title><h1>{title}</h1>{body}","text/html");
// Stores a posted object by its source_id.
IResult Keep(ConcurrentDictionary<string,JsonObject> store,JsonObject body){if(body["source_id"]?.ToString() is not {} source)return Fail(400,"source_id is required.");store[source]=body;return Done();}

var api=app.MapGroup("/api/desktop");
api.MapPost("/start",()=>{var secret=Random(32);var code=codes[secret]=Random(4);return Results.Json(new{code,device_secret=secret});});
app.MapGet("/connect",(string code,string application)=>{
 var secret=codes.FirstOrDefault(pair=>pair.Value==code).Key;if(secret is null)return Fail(404,"Unknown connection code.");
 approved.GetOrAdd(secret,_=>Random(32));return Page("Connected",$"<p>{E(application)} is connected to your Studio account. You can close this page.</p>");});
api.MapPost("/poll",(JsonObject body)=>{
 var secret=body["device_secret"]?.ToString();if(secret is null||!codes.ContainsKey(secret))return Fail(404,"Unknown device secret.");
 return approved.TryGetValue(secret,out var token)?Results.Json(new{state="approved",token}):Results.Json(new{state="pending"});});

var signedIn=api.MapGroup("").AddEndpointFilter(async(context,next)=>{
 var header=context.HttpContext.Request.Headers.Authorization.ToString();
 return header.StartsWith("Bearer ")&&approved.Values.Contains(header[7..])?await next(context):Fail(401,"Studio does not know this connection. Choose Connect to Web Studio again.");});
signedIn.MapPost("/views",(JsonObject view)=>Keep(views,view));
signedIn.MapDelete("/views/{source}",(string source)=>{views.TryRemove(source,out _);requests.TryRemove(source,out _);return Done();});
signedIn.MapGet("/views/{source}/request",(string source)=>Results.Json(new{request_id=requests.TryRemove(source,out var id)?id:null}));
signedIn.MapPost("/assistant/native-documents",(JsonObject document)=>Keep(documents,document));

app.MapGet("/studio",()=>Page("Studio",string.Concat(views.Select(view=>
 $"<section><h2>{E(view.Value["view_name"])} ({E(view.Value["view_type"])})</h2><p>Answers request: {E(view.Value["request_id"])}</p><img src=\"data:image/jpeg;base64,{E(view.Value["image"])}\">"+
 $"<form method=post action=\"/studio/request/{E(view.Key)}\"><button>Ask for a fresh copy</button></form></section>"))));
app.MapPost("/studio/request/{source}",(string source)=>{
 if(!views.ContainsKey(source))return Fail(404,"No such view.");var id=requests[source]=Guid.NewGuid().ToString();
 return Page("Studio",$"<p>Asked for a fresh copy: request {id}.</p><a href=\"/studio\">Back to the views</a>");});
app.MapGet("/assistant",()=>Page("Assistant",string.Concat(documents.Values.Select(document=>{var items=document["items"]?.AsArray()??[];
 return $"<section><h2>{E(document["document_name"])}</h2><p>{items.Count} items, truncated: {E(document["truncated"])}</p><ul>"+
  string.Concat(items.Select(item=>$"<li>{E(item?["name"])} ({E(item?["kind"])}, {E(item?["id"])})<pre>{E(item?["text"])}</pre></li>"))+"</ul></section>";}))));
app.Run();
