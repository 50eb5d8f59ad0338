/*
 * Shifts rectangles and elements from screen coordinates to offsets from the monitor's top-left
 * corner, keeping their size.
 */
using RALLAVIO.Protocol;
namespace RALLAVIO.Core.Semantics;
public static class SceneCoordinates {
 public static RectPx ToMonitorLocal(RectPx rect,RectPx monitor)=>new(rect.X-monitor.X,rect.Y-monitor.Y,rect.W,rect.H);
 public static SceneElement ToMonitorLocal(SceneElement element,RectPx monitor)=>element with{Rect=ToMonitorLocal(element.Rect,monitor)};
}
