/*
 * Turns one window's UI Automation tree into a ranked list of scene elements, each with a handle
 * that can later act on the live element. Scan first enables Chromium accessibility on the window.
 * It then walks the tree while a cache request is active, so the properties and patterns that
 * TryConvert and DetectActivation read are fetched together. Each visible, includable element
 * below the root gets a hash-based ID, and the first element per ID is kept. SceneElementPolicy
 * picks the final list, and each chosen element's handle is registered with the resolver under the
 * scene sequence. LastTraversal keeps the walker's result from the latest scan.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using RALLAVIO.Protocol;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Exceptions;
using FlaUI.UIA3;
using FlaUI.UIA3.Patterns;
namespace RALLAVIO.Core.Semantics;
public sealed class FlaUiaSceneSource : IDisposable {
 /// <summary>
 /// Connection and transaction timeouts of 250 ms bound each call, so an unresponsive provider
 /// fails quickly instead of stalling a scan. LastTraversal starts as an empty result, so it can be
 /// read before any scan.
 /// </summary>
 private ElementResolver _resolver;readonly UIA3Automation _automation;readonly ChromiumAccessibility _chromium;public FlaUiaSceneSource(ElementResolver resolver){_resolver=resolver;_automation=new();_automation.ConnectionTimeout=_automation.TransactionTimeout=TimeSpan.FromMilliseconds(250);_chromium=new();LastTraversal=new SceneTraversalResult(0,0,false);}
 public SceneTraversalResult LastTraversal{get;private set;}
 /// <summary>
 /// Output is keyed ordinally by ID, and TryAdd keeps the first element seen. Two elements in the
 /// same window with equal role, name and rectangle therefore collapse into one. The walker
 /// receives IsProviderError to classify failures, together with the time budget, the depth limit
 /// and a stopwatch-based clock.
 /// </summary>
 public IReadOnlyList<SceneElement> Scan(nint windowHandle,long sceneSequence,TimeSpan budget,int maximumDepth=64){_chromium.Enable(windowHandle);var stopwatch=Stopwatch.StartNew();var output=new Dictionary<string,(SceneElement Scene,IResolvedElement Handle)>(StringComparer.Ordinal);var request=CreateCacheRequest();using var scope=request.Activate();AutomationElement root=_automation.FromHandle(windowHandle);
  // Depth 0 is the window root itself, which is never emitted as a scene element.
  LastTraversal=SceneTreeWalker.Walk<AutomationElement>([root],element=>element.FindAllChildren(),(element,depth)=>{if(depth>0&&TryConvert(element,windowHandle,out var scene,out var handle))output.TryAdd(scene!.Id,(scene!,handle!));},IsProviderError,budget,maximumDepth,4096,()=>stopwatch.Elapsed);
  // The lookup into output cannot miss, because Select returns only elements taken from output's
  // values. Elements that Select trims away are never registered with the resolver.
  var selected=SceneElementPolicy.Select(output.Values.Select(item=>item.Scene));foreach(var scene in selected)_resolver.Register(scene.Id,output[scene.Id].Handle,sceneSequence,ElementResolver.ElementLifetime);return selected;}
 /// <summary>
 /// TreeScope.Element caches only each element's own data. The list covers every property and
 /// pattern that TryConvert, DetectActivation and the default-action probe read.
 /// </summary>
 CacheRequest CreateCacheRequest(){var request=new CacheRequest{TreeScope=TreeScope.Element};var properties=_automation.PropertyLibrary.Element;request.Add(properties.BoundingRectangle);request.Add(properties.IsOffscreen);request.Add(properties.ControlType);request.Add(properties.Name);request.Add(properties.IsEnabled);request.Add(properties.HasKeyboardFocus);var patterns=_automation.PatternLibrary;request.Add(patterns.InvokePattern);request.Add(patterns.TogglePattern);request.Add(patterns.SelectionItemPattern);request.Add(patterns.ExpandCollapsePattern);request.Add(patterns.LegacyIAccessiblePattern);request.Add(LegacyIAccessiblePattern.DefaultActionProperty);return request;}
 /// <summary>
 /// Both the System and FlaUI NotSupportedException types are listed because they are distinct
 /// types. Any exception not listed here propagates to the caller.
 /// </summary>
 static bool IsProviderError(Exception error)=>error is InvalidOperationException or TimeoutException or System.Runtime.InteropServices.COMException or System.ComponentModel.Win32Exception or System.NotSupportedException or global::FlaUI.Core.Exceptions.NotSupportedException or UnauthorizedAccessException or ElementNotAvailableException;
 /// <summary>
 /// Zero-size or offscreen elements are rejected first. Bounds are rounded to integers with
 /// Convert.ToInt32, which rounds halves to even, so 10.5 becomes 10. The ID is "el:" plus the
 /// first 12 lowercase hex characters of a SHA-256 hash over the window handle, role, name and
 /// rectangle, joined with NUL separators. An element that moves, resizes or is renamed therefore
 /// gets a new ID. Confidence is always 1.
 /// </summary>
 static bool TryConvert(AutomationElement element,nint windowHandle,out SceneElement? sceneElement,out IResolvedElement? handle){var rect=element.Properties.BoundingRectangle.ValueOrDefault;if(rect.Width<=0||rect.Height<=0||element.Properties.IsOffscreen.ValueOrDefault){sceneElement=null;handle=null;return false;}var role=MapRole(element.Properties.ControlType.ValueOrDefault);var name=element.Properties.Name.ValueOrDefault??string.Empty;var rectPx=new RectPx(Convert.ToInt32(rect.X),Convert.ToInt32(rect.Y),Convert.ToInt32(rect.Width),Convert.ToInt32(rect.Height));var activation=DetectActivation(element);if(!SceneElementPolicy.Include(role,name,activation)){sceneElement=null;handle=null;return false;}var actions=ElementActivationNames.Describe(activation).ToArray();var identity=$"{windowHandle:x}\0{role}\0{name}\0{rectPx.X}\0{rectPx.Y}\0{rectPx.W}\0{rectPx.H}";var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..12].ToLowerInvariant();var importance=Importance(role,rectPx);sceneElement=new SceneElement("el:"+hash,role,name,rectPx,new ElementState(element.Properties.IsEnabled.ValueOrDefault,element.Properties.HasKeyboardFocus.ValueOrDefault),1,actions,importance);handle=new FlaResolvedElement(element,rectPx,activation);return true;}
 /// <summary>
 /// Holds the automation element, its rectangle at scan time and the activation flags detected
 /// during that scan.
 /// </summary>
 private sealed class FlaResolvedElement(AutomationElement element,RectPx lastRect,ElementActivation activation):IResolvedElement{
  /// <summary>
  /// If the element now reports empty bounds, the rectangle from the scan is returned instead.
  /// </summary>
  public RectPx CurrentRect{get{var rect=element.BoundingRectangle;return rect.Width<=0||rect.Height<=0?lastRect:new RectPx(Convert.ToInt32(rect.X),Convert.ToInt32(rect.Y),Convert.ToInt32(rect.Width),Convert.ToInt32(rect.Height));}}
  public bool CanInvoke=>activation!=ElementActivation.None;
  /// <summary>
  /// Tries Invoke, Select, Toggle, ExpandCollapse and then DefaultAction, and returns true on the
  /// first one that succeeds. Only flags detected at scan time are tried. The work is synchronous,
  /// and cancellation is checked only before the first attempt.
  /// </summary>
  public ValueTask<bool> InvokeAsync(CancellationToken cancellationToken){
   cancellationToken.ThrowIfCancellationRequested();
   if(Try(ElementActivation.Invoke,()=>element.Patterns.Invoke.Pattern.Invoke()))return ValueTask.FromResult(true);
   if(Try(ElementActivation.Select,()=>element.Patterns.SelectionItem.Pattern.Select()))return ValueTask.FromResult(true);
   if(Try(ElementActivation.Toggle,()=>element.Patterns.Toggle.Pattern.Toggle()))return ValueTask.FromResult(true);
   if(Try(ElementActivation.ExpandCollapse,ToggleExpansion))return ValueTask.FromResult(true);
   if(Try(ElementActivation.DefaultAction,()=>element.Patterns.LegacyIAccessible.Pattern.DoDefaultAction()))return ValueTask.FromResult(true);
   return ValueTask.FromResult(false);}
  /// <summary>
  /// Any state other than Expanded, including a partly expanded one, leads to Expand.
  /// </summary>
  void ToggleExpansion(){var pattern=element.Patterns.ExpandCollapse.Pattern;if(pattern.ExpandCollapseState.Value==ExpandCollapseState.Expanded)pattern.Collapse();else pattern.Expand();}
  /// <summary>
  /// A provider error returns false, so InvokeAsync moves on to the next pattern. Other exceptions
  /// escape.
  /// </summary>
  bool Try(ElementActivation required,Action activate){if(!activation.HasFlag(required))return false;try{activate();return true;}catch(Exception error)when(IsProviderError(error)){return false;}}
 }
 /// <summary>
 /// DefaultAction counts only when the legacy pattern is supported and its default-action string is
 /// not blank.
 /// </summary>
 static ElementActivation DetectActivation(AutomationElement element){var value=ElementActivation.None;if(Supports(()=>element.Patterns.Invoke.IsSupported))value|=ElementActivation.Invoke;if(Supports(()=>element.Patterns.Toggle.IsSupported))value|=ElementActivation.Toggle;if(Supports(()=>element.Patterns.SelectionItem.IsSupported))value|=ElementActivation.Select;if(Supports(()=>element.Patterns.ExpandCollapse.IsSupported))value|=ElementActivation.ExpandCollapse;if(Supports(()=>element.Patterns.LegacyIAccessible.IsSupported&&!string.IsNullOrWhiteSpace(element.Patterns.LegacyIAccessible.Pattern.DefaultAction.ValueOrDefault)))value|=ElementActivation.DefaultAction;return value;}
 static bool Supports(Func<bool> probe){try{return probe();}catch(Exception error)when(IsProviderError(error)){return false;}}
 /// <summary>
 /// Several container types share the role "scrollarea", and Window maps to "dialog". An element
 /// whose role is "unknown" can still be included if it has an activation.
 /// </summary>
 static string MapRole(ControlType type){if(type==ControlType.Button)return"button";if(type==ControlType.Hyperlink)return"link";if(type==ControlType.Edit)return"textfield";if(type==ControlType.CheckBox)return"checkbox";if(type==ControlType.RadioButton)return"radio";if(type==ControlType.ComboBox)return"combobox";if(type==ControlType.TabItem)return"tab";if(type==ControlType.ListItem)return"listitem";if(type==ControlType.TreeItem)return"treeitem";if(type==ControlType.MenuItem)return"menuitem";if(type==ControlType.Slider)return"slider";if(type==ControlType.TitleBar)return"titlebar";if(type==ControlType.List||type==ControlType.Tree||type==ControlType.DataGrid||type==ControlType.Table||type==ControlType.Document||type==ControlType.ScrollBar)return"scrollarea";if(type==ControlType.Window)return"dialog";if(type==ControlType.Text)return"text";return"unknown";}
 /// <summary>
 /// The size bonus is the square root of the area divided by 2000, capped at 0.1. A 100x100 button
 /// scores 0.85 + 0.05 = 0.90. A 400x300 dialog has a bonus of about 0.17, capped to 0.1, giving
 /// 1.0.
 /// </summary>
 static double Importance(string role,RectPx rect){double baseline=role switch{"button"=>.85,"dialog"=>.9,"textfield"=>.78,"link"=>.7,"tab"=>.68,"text"=>.25,_=>.45};return Math.Min(1,baseline+Math.Min(.1,Math.Sqrt((double)rect.W*rect.H)/2000));}
 public void Dispose()=>_automation.Dispose();
}
