// Stand-in for UnityEngine's RectTransform and RectTransformUtility: a Transform with anchors, pivot, size delta
// and anchored position; its rect is worked out from the parent's rect (a root overlay canvas fills the screen,
// scaled by the canvas' scale factor), and its world corners through the transform.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 delta = new Vector2(100f, 100f);

        RectTransform ParentRT { get { return parent as RectTransform; } }

        /// <summary>The rect this one's anchors refer to: the parent's, or the screen for a root.</summary>
        Rect ParentRect()
        {
            RectTransform p = ParentRT;
            if (p != null) return p.rect;
            return new Rect(0, 0, 0, 0);
        }

        /// <summary>A root screen-space-overlay canvas covers the screen: placed at its centre, scaled by the canvas' factor.</summary>
        internal void SyncRootCanvas()
        {
            RectTransform p = ParentRT;
            if (p != null) { p.SyncRootCanvas(); return; }
            var c = GetComponent<Canvas>();
            if (c == null || c.renderMode == RenderMode.WorldSpace) return;
            float s = c.scaleFactor;
            min = Vector2.zero; max = Vector2.zero; piv = new Vector2(0.5f, 0.5f);
            delta = new Vector2(Screen.width / s, Screen.height / s);
            position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            localScale = new Vector3(s, s, s);
        }

        Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(pr.x + pr.width * (min.x + (max.x - min.x) * piv.x), pr.y + pr.height * (min.y + (max.y - min.y) * piv.y));
        }

        public Vector2 anchorMin
        {
            get { return min; }
            set { Vector2 ap = anchoredPosition; min = value; anchoredPosition = ap; }
        }

        public Vector2 anchorMax
        {
            get { return max; }
            set { Vector2 ap = anchoredPosition; max = value; anchoredPosition = ap; }
        }

        public Vector2 pivot
        {
            get { return piv; }
            set { Vector2 ap = anchoredPosition; piv = value; anchoredPosition = ap; }
        }

        public Vector2 sizeDelta
        {
            get { return delta; }
            set { delta = value; }
        }

        /// <summary>The pivot's position relative to the anchors' reference point.</summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 lp = localPosition;
                Vector2 r = AnchorReference();
                return new Vector2(lp.x - r.x, lp.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference();
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get { Vector2 ap = anchoredPosition; return new Vector2(ap.x - delta.x * piv.x, ap.y - delta.y * piv.y); }
            set
            {
                Vector2 o = value - offsetMin;
                delta -= o;
                anchoredPosition += new Vector2(o.x * (1f - piv.x), o.y * (1f - piv.y));
            }
        }

        public Vector2 offsetMax
        {
            get { Vector2 ap = anchoredPosition; return new Vector2(ap.x + delta.x * (1f - piv.x), ap.y + delta.y * (1f - piv.y)); }
            set
            {
                Vector2 o = value - offsetMax;
                delta += o;
                anchoredPosition += new Vector2(o.x * piv.x, o.y * piv.y);
            }
        }

        /// <summary>The rectangle in local space: the anchors' span of the parent plus the size delta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                SyncRootCanvas();
                Rect pr = ParentRect();
                var size = new Vector2(pr.width * (max.x - min.x) + delta.x, pr.height * (max.y - min.y) + delta.y);
                return new Rect(-piv.x * size.x, -piv.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The rect's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) throw new ArgumentException("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Where a world point is on the screen: itself for overlay canvases (cam null), else through the camera.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            rect.SyncRootCanvas();
            Vector3 world;
            if (cam == null) world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            else
            {
                // Where the camera's ray through the point meets the rect's plane.
                Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
                Vector3 n = rect.rotation * Vector3.back;
                float d = Vector3.Dot(ray.direction, n);
                if (Math.Abs(d) < 1e-6f) return false;
                float t = Vector3.Dot(rect.position - ray.origin, n) / d;
                if (t < 0) return false;
                world = ray.origin + ray.direction * t;
            }
            Vector3 local = rect.InverseTransformPoint(world);
            return rect.rect.Contains(new Vector2(local.x, local.y));
        }
    }
}
