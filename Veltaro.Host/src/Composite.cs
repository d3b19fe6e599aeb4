using System;
using System.Collections.Generic;
using Veltaro.Render;
using Keypad = Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>One composed frame of a <strong>popover-bearing</strong> repaint: the
/// <see cref="PadLayout"/>, the keypad paint time, and the popover-owned overlays.</summary>
/// <remarks><para><see cref="Keys"/> are the <b>popover-owned</b> tiles — <c>(displayIdx, glyphIdx,
/// tintIdx, chordIdxs)</c>.</para>
/// <para><see cref="Pager"/> is the host-owned pager bar of the frame; <c>null</c> when this
/// frame paints no pager.</para></remarks>
public sealed record PopoverFrame(
    PadLayout Layout,
    DateTimeOffset At,
    IReadOnlyList<(int DisplayIdx, int GlyphIdx, int TintIdx, int[] ChordIdxs)> Keys,
    PagerBarFrame? Pager = null);

/// <summary>The look-state the host paints the keypad with.</summary>
/// <param name="Specs">Tile name → ready grid and fill tint; empty means nothing resolved.</param>
/// <param name="Brightness">The operator dim, folded into each PNG's bright-pixel and fill tint.</param>
/// <param name="TextHidden">The <c>text-on-the-wall-light = hidden</c> choice: global sprite dim.</param>
/// <param name="KeyGlyphs">The <c>key-glyphs</c> choice: off keeps resting procedural glyphs dark.</param>
/// <param name="Keypad">The operator-chosen desk keypad — nav/hop tile re-skins (<c>pad-look</c>).</param>
/// <param name="ProviderAppIcons">The <c>provider-app-icons</c> choice (default on): provider
/// app icons paint as declared; off, they fall back to the shared system glyphs.</param>
/// <param name="ProviderIconPngs">Per-product producer-shipped app-icon PNGs;
/// <c>null</c> until any manifest ships one.</param>
public sealed record PadLook(
    IReadOnlyDictionary<string, AdapterPaletteSpec> Specs,
    double Brightness,
    bool TextHidden,
    bool KeyGlyphs,
    Keypad.KeypadAppearance Keypad,
    bool ProviderAppIcons = true,
    IReadOnlyDictionary<string, byte[]>? ProviderIconPngs = null);
