// Stand-in for the engine's CanvasRenderer, in an assembly named as the engine's own: the alpha
// belongs to the native object, so every wrapper over one pointer reads and writes the same alpha.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
        static readonly Dictionary<IntPtr, float> alphas = new Dictionary<IntPtr, float>();
        public CanvasRenderer() { }
        public CanvasRenderer(IntPtr pointer) : base(pointer) { }
        public float GetAlpha() => alphas.TryGetValue(Pointer, out float a) ? a : 1f;
        public void SetAlpha(float alpha) => alphas[Pointer] = alpha;
    }
}
