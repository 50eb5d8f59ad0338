/*
 * Merges UI Automation and OCR elements for one monitor and drops any element that does not
 * overlap the monitor. An OCR element is added only if no UI Automation element covers at least
 * 70% of its area. Duplicate IDs keep the entry with the highest confidence. The result is ranked
 * by importance, then confidence, then top and left, and cut to maximumElements.
 */
using RALLAVIO.Protocol;
namespace RALLAVIO.Core.Semantics;
public sealed class SceneBuilder(int maximumElements=200){
 public IReadOnlyList<SceneElement> Merge(IEnumerable<SceneElement> uia,IEnumerable<SceneElement> ocr,RectPx monitor){
  var uiaItems=uia.Where(item=>Visible(item.Rect,monitor)).ToArray();
  var merged=new List<SceneElement>(uiaItems);
  foreach(var candidate in ocr.Where(item=>Visible(item.Rect,monitor))){
   if(!uiaItems.Any(item=>Coverage(candidate.Rect,item.Rect)>=.7))merged.Add(candidate);
  }
  return merged.GroupBy(item=>item.Id,StringComparer.Ordinal).Select(group=>group.OrderByDescending(item=>item.Confidence).First()).OrderByDescending(item=>item.Importance).ThenByDescending(item=>item.Confidence).ThenBy(item=>item.Rect.Y).ThenBy(item=>item.Rect.X).Take(maximumElements).ToArray();}
 static bool Visible(RectPx rect,RectPx monitor)=>rect.W>0&&rect.H>0&&rect.X<monitor.X+monitor.W&&rect.Y<monitor.Y+monitor.H&&rect.X+rect.W>monitor.X&&rect.Y+rect.H>monitor.Y;
 /// <summary>
 /// Returns the share of inner's area that lies inside outer. A 100x20 inner overlapping outer by
 /// 70x20 gives 0.7. The area floor of 1 prevents division by zero.
 /// </summary>
 static double Coverage(RectPx inner,RectPx outer){int left=Math.Max(inner.X,outer.X),top=Math.Max(inner.Y,outer.Y),right=Math.Min(inner.X+inner.W,outer.X+outer.W),bottom=Math.Min(inner.Y+inner.H,outer.Y+outer.H);if(right<=left||bottom<=top)return 0;long area=(long)(right-left)*(bottom-top),innerArea=Math.Max(1L,(long)inner.W*inner.H);return(double)area/innerArea;}
}
