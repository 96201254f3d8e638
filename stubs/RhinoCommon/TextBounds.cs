// Stand-in for Rhino (the host program, not rebuilt): Rhino gives a text the box of its glyphs;
// Rhino3dm cannot measure text and answers an empty box. When the stand-in is loaded, every
// GetBoundingBox(bool) of a text answers a plain estimate instead: each glyph 0.6 text heights
// wide, each line 1.6 text heights apart, placed on the text's plane by its alignment.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Rhino.DocObjects;
using Rhino.Geometry;

static class TextBounds
{
    [ModuleInitializer]
    internal static void TextsHaveGlyphBoxes()
    {
        var method = typeof(GeometryBase).GetMethod(nameof(GeometryBase.GetBoundingBox), new[] { typeof(bool) });
        new Harmony("RhinoCommon.TextBounds").Patch(method, postfix: new HarmonyMethod(typeof(TextBounds).GetMethod(nameof(GlyphBox), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
    }

    static void GlyphBox(GeometryBase __instance, ref BoundingBox __result)
    {
        if (__instance is not TextEntity text || string.IsNullOrEmpty(text.PlainText)) return;
        string[] lines = text.PlainText.Split('\n');
        double height = text.TextHeight, width = lines.Max(line => line.TrimEnd('\r').Length) * 0.6 * height, depth = (lines.Length * 1.6 - 0.6) * height;
        // Left, centre or right of the origin; from the top down, centred, or from the bottom up.
        double left = text.TextHorizontalAlignment switch { TextHorizontalAlignment.Center => -width / 2, TextHorizontalAlignment.Right => -width, _ => 0 };
        double bottom = text.TextVerticalAlignment switch { < TextVerticalAlignment.Middle => -depth, TextVerticalAlignment.Middle => -depth / 2, _ => 0 };
        var plane = text.Plane;
        __result = new BoundingBox(new[] { plane.PointAt(left, bottom), plane.PointAt(left + width, bottom), plane.PointAt(left, bottom + depth), plane.PointAt(left + width, bottom + depth) });
    }
}
