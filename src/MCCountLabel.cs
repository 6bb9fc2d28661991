/*
 * Draws the stack count of the parent Item_Object as "x<n>" in sprites. Each LateUpdate reads the
 * count, rebuilds the glyphs only when it has changed, then turns the label toward the camera and
 * cancels the parent's scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

// The stack count over a Minecraft item: "x<count>" in the ascii.png bitmap font over a dark drop shadow,
// turned to face the camera.
public class MCCountLabel : MonoBehaviour {
  /// <summary>
  /// The font and the per-char sprite cache are shared by every label and filled on first use.
  /// </summary>
  static Texture2D font;
  static readonly Dictionary<char, Sprite> glyphs = new Dictionary<char, Sprite>();
  const float Height = 0.11f;

  Item_Object owner;

  void Start() {
    owner = GetComponentInParent<Item_Object>();
  }

  /// <summary>
  /// Cuts a glyph from a 16×16 grid whose row 0 is at the top. For 'x' (120), that is column 8, row
  /// 7, so with 8-pixel cells the rect starts at (64, height - 64). Chars from 256 up use '?'. A
  /// failed font load is not cached, so the next call tries again.
  /// </summary>
  static Sprite Glyph(char c) {
    if (glyphs.TryGetValue(c, out Sprite s)) return s;
    if (font == null) font = MCAssets.Load("ascii.png");
    if (font == null) return null;
    int i = c >= 256 ? '?' : c, cell = font.width / 16;
    Rect r = new Rect(i % 16 * cell, font.height - (i / 16 + 1) * cell, cell, cell);
    // A pixels-per-unit value of cell/Height makes every glyph Height units tall, pivoted at its
    // bottom-left.
    s = Sprite.Create(font, r, new Vector2(0, 0), cell / Height);
    glyphs[c] = s;
    return s;
  }

  int shown = -1;
  readonly List<SpriteRenderer> parts = new List<SpriteRenderer>();

  void Rebuild(int count) {
    foreach (SpriteRenderer p in parts) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
    parts.Clear();
    shown = count;
    // A count of 0 or 1 leaves the label empty.
    if (count <= 1) return;
    string text = "x" + count.ToString();
    float px = 0.01375f;
    // The text starts half its width to the left so it is centred. Each char advances by its own
    // width, even when its sprite is missing.
    float x = -(MCFont.Width(text) * px) / 2f;
    foreach (char ch in text) {
      Sprite g = Glyph(ch);
      if (g != null)
        for (int layer = 0; layer < 2; layer++) {
          GameObject go = new GameObject("g");
          go.transform.SetParent(transform, false);
          // Layer 0 is the shadow: it sits one font unit right and down and slightly behind. Its
          // sorting order, 100 against 101, keeps it under the white glyph.
          go.transform.localPosition = layer == 0 ? new Vector3(x + px, -px, .002f) : new Vector3(x, 0, 0);
          SpriteRenderer s = go.AddComponent<SpriteRenderer>();
          s.sprite = g;
          s.color = layer == 0 ? new Color(.25f, .25f, .25f, 1f) : Color.white;
          s.sortingOrder = layer == 0 ? 100 : 101;
          parts.Add(s);
        }
      x += MCFont.Advance(ch) * px;
    }
  }

  void LateUpdate() {
    // Near-zero scales map to 1000 instead of dividing by zero.
    float Inv(float f) => Mathf.Abs(f) < 0.001f ? 1000f : 1f / f;
    if (owner == null || owner.itemData == null) return;
    int count = MCItems.Count(owner.itemData);
    if (count != shown) Rebuild(count);
    UnityEngine.Camera cam = UnityEngine.Camera.main;
    if (cam != null && shown > 1) {
      transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
      Vector3 p = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
      // Inverting the parent's world scale keeps the label the same size at any item scale.
      transform.localScale = new Vector3(Inv(p.x), Inv(p.y), Inv(p.z));
    }
  }
}
