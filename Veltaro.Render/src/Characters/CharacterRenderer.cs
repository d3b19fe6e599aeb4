/*
 * Renders character art from JSON vector scenes into premultiplied RGBA pixels, dims the art under
 * given text rectangles, and composites it onto byte key buffers or packed ARGB tiles. LoadScene
 * takes scene bytes from an in-memory override, a directory or an embedded resource. It parses
 * them once into a tree of group and shape nodes. Parsed scenes, failed ids, gradient shaders and
 * fixed ink bounds are all cached under one lock. Each drawing call resolves a state, renders it
 * through Image at the requested pixel size with a uid-derived time offset, and hands the bytes to
 * CompositeOver. Animations are sampled per node from keyframes at draw time, so the parsed tree
 * itself is never changed by drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SkiaSharp;
using Veltaro.Sessions;
namespace Veltaro.Render.Characters;public sealed class CharacterRenderer{public const string ResourcePrefix="Veltaro.Render.Characters.";private bool scenesUnavailable;
/// <summary>
/// Process-wide instance; its caches are shared by every caller that uses it.
/// </summary>
public static CharacterRenderer Shared{get;}=new();
/// <summary>
/// Read from the environment when the type initialises; LoadScene consults it only when non-empty,
/// and a later assignment affects only ids not already cached or recorded as missing.
/// </summary>
public static string? SceneDirectory{get;set;}=Environment.GetEnvironmentVariable("VELTARO_CHARACTER_SCENE_DIR");
/// <summary>
/// Answers by loading, and so parsing and caching, the scene; a null id is rejected before ValidId,
/// which reads its length. gate is the single lock guarding every cache and the unavailable flag.
/// </summary>
public bool HasCharacter(string id)=>id!=null&&LoadScene(id)!=null;readonly object gate=new();
/// <summary>
/// scenes holds parsed results and missing holds ids whose data was absent or failed to parse, so
/// neither case repeats file or resource reads; sceneOverrides holds bytes supplied through
/// SetSceneData.
/// </summary>
readonly Dictionary<string,Scene> scenes=new(StringComparer.Ordinal);readonly HashSet<string> missing=new(StringComparer.Ordinal);readonly Dictionary<GradientKey,SKShader> shaders=new();readonly Dictionary<string,byte[]> sceneOverrides=new(StringComparer.Ordinal);
/// <summary>
/// The ink cache is dropped on either transition; parsed scenes and shaders are dropped only when
/// becoming unavailable and reload lazily once the flag is cleared, while ids already in missing
/// stay missing.
/// </summary>
public void SetScenesUnavailable(bool unavailable){lock(gate){scenesUnavailable=unavailable;fixedInkCache.Clear();if(unavailable){scenes.Clear();shaders.Clear();}}}
/// <summary>
/// Passing null removes the override so the directory or embedded resource applies again. Either
/// way the id's parsed scene, missing mark and ink bounds are discarded, so the next LoadScene
/// reparses.
/// </summary>
public void SetSceneData(string id,byte[]? data){lock(gate){if(data==null)sceneOverrides.Remove(id);else sceneOverrides[id]=data;scenes.Remove(id);missing.Remove(id);fixedInkCache.Remove(id);}}
/// <summary>
/// Union of every state's geometric bounds in the 120-unit view space; null when the scene cannot
/// be loaded.
/// </summary>
public RectD? ArtBounds(string character)=>LoadScene(character)?.Bounds;
public RectD? ArtBounds(string character,string state)=>LoadScene(character) is {} scene&&scene.States.TryGetValue(state,out var selected)?selected.Bounds:null;
/// <summary>
/// Renders at 120 pixels so one pixel equals one scene unit, with no text rectangles, then scans
/// for alpha at or above 8 of 255. Ink in columns 10 to 49 gives X 10 and width 40; fully
/// transparent output yields null.
/// </summary>
public RectD? InkBounds(string character,string state,CharacterRamp ramp,double time,string? uid,DemoLoopClock?clock=null){var scene=LoadScene(character);if(scene==null||!scene.States.TryGetValue(state,out var selected))return null;const int size=120;var bytes=Image(selected,scene.Bounds,ramp,AnimationClock(time,uid),size,[],clock,SeedOffset(uid));if(bytes==null)return null;int minX=size,minY=size,maxX=-1,maxY=-1;
for(int y=0;y<size;y++)for(int x=0;x<size;x++)if(bytes[(y*size+x)*4+3]>=8){minX=Math.Min(minX,x);maxX=Math.Max(maxX,x);minY=Math.Min(minY,y);maxY=Math.Max(maxY,y);}return maxX>=0?RectD.Make(minX,minY,maxX-minX+1,maxY-minY+1):null;}
/// <summary>
/// Per-character union computed by FixedInkBounds; only non-null results are stored.
/// </summary>
readonly Dictionary<string,RectD> fixedInkCache=new(StringComparer.Ordinal);
/// <summary>
/// The gate is held only for the flag and cache checks; loading and rendering run outside it, so
/// concurrent callers may compute the same union and the last writer stores it. The ramp only feeds
/// colour, not alpha, so a zeroed ramp suffices for coverage.
/// </summary>
public RectD? FixedInkBounds(string character){lock(gate){if(scenesUnavailable)return null;if(fixedInkCache.TryGetValue(character,out var cached))return cached;}var scene=LoadScene(character);if(scene==null)return null;var ramp=new CharacterRamp(0,0,0,0,0,0);RectD?union=null;
// Each looping state is sampled at 16 evenly spaced times over one period, e.g. a 6 s period gives
// 0, 0.375, and so on up to 5.625 s. A period of 0 (no animations) or null (over a minute) uses
// time 0 alone, and the null uid adds no offset.
foreach(var (name,state)in scene.States){double?p=LoopPeriod(state.Nodes);int phases=p is > 0?16:1;for(int i=0;i<phases;i++){double time=p is > 0?p.Value*i/phases:0;var bounds=InkBounds(character,name,ramp,time,null);if(bounds is {} b)union=union is {} u?u.Union(b):b;}}
// An empty union is not cached, so a character with no visible ink is re-rendered on every call.
if(union is {} result)lock(gate)fixedInkCache[character]=result;return union;}
// Least common multiple of the scene's animation loop durations, in
// seconds; null when it exceeds a minute.
static double? LoopPeriod(Node[] nodes){var durations=new List<long>();CollectDurations(nodes,durations);if(durations.Count==0)return 0;long lcm=1;
// Durations are folded into a running least common multiple in whole milliseconds: 1.5 s and 2 s
// give 1500, then 1500/500*2000 = 6000, returned as 6.0 s. The check after each step stops before
// the value grows further, and a tree with no animations yields 0.
foreach(long d in durations){lcm=lcm/Gcd(lcm,d)*d;if(lcm>60000)return null;}return lcm/1000.0;}
/// <summary>
/// Depth-first walk over groups and shapes; shapes carry empty Children, so recursion ends there.
/// </summary>
static void CollectDurations(Node[] nodes,List<long>into){foreach(var node in nodes)
{if(node.Animation is {}a)into.Add(Milliseconds(a.Duration));CollectDurations(node.Children,into);}}
/// <summary>
/// Non-finite, non-positive and over-a-minute durations map to 60001 so LoopPeriod rejects them at
/// once; sub-millisecond ones round up to 1 so Gcd never receives zero.
/// </summary>
static long Milliseconds(double seconds){if(!double.IsFinite(seconds)||seconds<=0)return 60001;var ms=Math.Round(seconds*1000);return ms>60000?60001:(long)Math.Max(1,ms);}
/// <summary>
/// Euclid's algorithm; with positive inputs the result is positive, keeping LoopPeriod's division
/// defined.
/// </summary>
static long Gcd(long a,long b){while(b!=0){var t=b;b=a%b;a=t;}return a;}
// Composites the state over the key image at origin.
public bool DrawKey(string character,string state,CharacterRamp ramp,double time,byte[] rgbx,int side,IReadOnlyList<RectD>? textLines=null,int originX=0,int originY=0,double userSide=0,string?uid=null,DemoLoopClock?clock=null){var scene=LoadScene(character);if(scene==null||!scene.States.TryGetValue(state,out var selected))return false;if(side<=0||rgbx.Length<side*side*4)return false;double user=userSide>0?userSide:side;var lines=new List<RectD>(textLines?.Count??0);if(textLines!=null)foreach(var r in textLines)lines.Add(RectD.Make(r.X*120/user,r.Y*120/user,r.Width*120/user,r.Height*120/user));var art=Image(selected,scene.Bounds,ramp,AnimationClock(time,uid),side,lines,clock,SeedOffset(uid));if(art==null)return false;CompositeOver(rgbx,side,side,art,side,side,originX,originY);return true;}
// Same layering, bottom-centred in a packed ARGB tile.
public bool DrawTile(string character,string state,CharacterRamp ramp,double time,int[] image,int width,int height,IReadOnlyList<RectD>? textRects=null,string?uid=null,DemoLoopClock?clock=null)
{var scene=LoadScene(character);if(scene==null||!scene.States.TryGetValue(state,out var selected))return false;int side=Math.Min(width,height);if(side<=0||image.Length<width*height)return false;double ox=(width-side)/2.0,oy=height-side;
// Text rectangles arrive in tile pixels; subtracting the art origin and multiplying by 120/side
// moves them into scene units. For a 100x80 tile, side is 80 and the art starts at x 10, so a rect
// at x 30 becomes (30-10)*1.5 = 30 units.
var rects=new List<RectD>(textRects?.Count??0);if(textRects!=null){double k=120.0/side;foreach(var r in textRects)rects.Add(RectD.Make((r.X-ox)*k,(r.Y-oy)*k,r.Width*k,r.Height*k));}
var art=Image(selected,scene.Bounds,ramp,AnimationClock(time,uid),side,rects,clock,SeedOffset(uid));if(art==null)return false;
// Math.Round rounds half to even, so a centring offset of 10.5 (width 101, height 80) is placed at
// 10 while the text mapping above keeps 10.5.
CompositeOver(image,width,height,art,side,side,(int)Math.Round(ox),(int)Math.Round(oy));return true;}
/// <summary>
/// Produces a square premultiplied RGBA buffer. The canvas is scaled by pixels/120 so the fixed
/// 0..120 view box fills the bitmap, nodes draw in order so later ones cover earlier ones, and
/// Occlude then dims art under text rectangles given in scene units. A non-positive size returns
/// null.
/// </summary>
internal byte[]? Image(CharacterRenderer.State state,RectD artBounds,CharacterRamp ramp,double time,int pixels,IReadOnlyList<RectD>textRects,DemoLoopClock?clock=null,double seedOffset=0){if(pixels<=0)return null;
using var bitmap=new SKBitmap(new SKImageInfo(pixels,pixels,SKColorType.Rgba8888,SKAlphaType.Premul));
using(var canvas=new SKCanvas(bitmap)){canvas.Clear(SKColors.Transparent);canvas.Scale(pixels/120.0f);foreach(var node in state.Nodes)DrawNode(canvas,node,ramp,time,clock,seedOffset);}
// The copy treats rows as tightly packed, pixels*4 bytes each, and happens before the bitmap is
// disposed.
var bytes=new byte[pixels*pixels*4];Marshal.Copy(bitmap.GetPixels(),bytes,0,bytes.Length);Occlude(bytes,pixels,textRects,artBounds);return bytes;}
/// <summary>
/// Same lookup and uid offset handling as DrawKey, returning the raw buffer instead of compositing
/// it.
/// </summary>
internal byte[]? ImageForTest(string character,string state,CharacterRamp ramp,double time,int pixels,IReadOnlyList<RectD>textRects,string?uid=null,DemoLoopClock?clock=null){var scene=LoadScene(character);return scene!=null&&scene.States.TryGetValue(state,out var selected)?Image(selected,scene.Bounds,ramp,AnimationClock(time,uid),pixels,textRects,clock,SeedOffset(uid)):null;}
// Occlusion parameters.
public const int OcclusionDimPercent=80;
/// <summary>
/// Blur radius in pixels, about one per 118 output pixels: 120 gives 1, 236 gives 2, 354 gives 3,
/// and anything rounding to 0 is raised to 1.
/// </summary>
public static int OcclusionRadius(int pixels)=>Math.Max(1,(int)Math.Round(pixels/118.0,MidpointRounding.AwayFromZero));
/// <summary>
/// Lower limit on dimmed alpha as a percentage of the pixel's original alpha, so covered art never
/// falls below 55% of its own opacity.
/// </summary>
public const int OcclusionFloorPercent=55;
/// <summary>
/// Works in place on the premultiplied RGBA buffer from Image; textRects and artBounds are in scene
/// units, radius is in pixels, and scale converts units to pixels. Each stage narrows the work
/// window and returns early when it empties, leaving bytes untouched.
/// </summary>
public static void Occlude(byte[]bytes,int pixels,IReadOnlyList<RectD>textRects,RectD artBounds){if(textRects.Count==0)return;int radius=OcclusionRadius(pixels);double scale=pixels/120.0;
// Accumulates one box covering every text rectangle.
RectD textUnion=RectD.Null;foreach(var rect in textRects)textUnion=textUnion.Union(rect);
// The art bounds are grown by 4 units on each side (a positive Inset grows a RectD), so text within
// 4 units of the art also counts. Text that does not overlap the grown bounds leaves the art
// untouched.
RectD intersection=textUnion.Intersect(artBounds.Inset(4,4));
if(intersection.IsNull||intersection.Width<=0||intersection.Height<=0)return;
// Grows the overlap by 2*radius+2 scene units to leave room for the halo and blur; the pixel
// window below clamps it to the image.
RectD exterior=intersection.Inset(2*radius+2,2*radius+2);
int ex=System.Math.Max(0,(int)System.Math.Floor(exterior.MinX*scale));
int ey=System.Math.Max(0,(int)System.Math.Floor(exterior.MinY*scale));
int ex2=System.Math.Min(pixels,(int)System.Math.Ceiling(exterior.MaxX*scale));
int ey2=System.Math.Min(pixels,(int)System.Math.Ceiling(exterior.MaxY*scale));
// stride is the byte length of one row of the square buffer.
int ew=ex2-ex;int eh=ey2-ey;if(ew<=0||eh<=0)return;int stride=pixels*4;
var textLocal=new List<(int x0,int y0,int x1,int y1)>(textRects.Count);
// Each text rect is grown by radius pixels, written as radius/scale units and scaled back, to form
// its halo, then clipped to the window; halos that vanish are dropped.
foreach(var rect in textRects){int x0=Math.Max(ex,(int)Math.Floor((rect.MinX-radius/scale)*scale));int y0=Math.Max(ey,(int)Math.Floor((rect.MinY-radius/scale)*scale));int x1=Math.Min(ex2,(int)Math.Ceiling((rect.MaxX+radius/scale)*scale));int y1=Math.Min(ey2,(int)Math.Ceiling((rect.MaxY+radius/scale)*scale));if(x1>x0&&y1>y0)textLocal.Add((x0,y0,x1,y1));}
if(textLocal.Count==0)return;
// Lamp only where art overlaps the halo.
bool overlaps=false;foreach(var rect in textLocal){for(int y=rect.y0;y<rect.y1&&!overlaps;y++){int row=y*stride;for(int x=rect.x0;x<rect.x1;x++)if(bytes[row+x*4+3]>=128){overlaps=true;break;}}if(overlaps)break;}
// Art whose alpha stays below 128 inside every halo, such as faint edges, is left as it is.
if(!overlaps)return;
// Interior bound on present text ink.
int minX=ex2,minY=ey2,maxX=ex,maxY=ey;foreach(var rect in textLocal)
{int ix0=Math.Max(ex,rect.x0-radius);int iy0=Math.Max(ey,rect.y0-radius);int ix1=Math.Min(ex2,rect.x1+radius);int y1=Math.Min(ey2,rect.y1+radius);for(int y=iy0;y<y1;y++){int row=y*stride;for(int x=ix0;x<ix1;x++)if(bytes[row+x*4+3]!=0){if(x<minX)minX=x;if(x+1>maxX)maxX=x+1;if(y<minY)minY=y;if(y+1>maxY)maxY=y+1;}}}
// The bounds start inverted, with exclusive maxima; if no non-zero alpha lies within a radius of
// any halo they never cross and nothing is dimmed.
if(maxX<=minX||maxY<=minY)return;
// The blur window is that box grown by one more radius so the kernel reaches real neighbours at
// its edges, still clamped to the work window.
int blurX=Math.Max(ex,minX-radius);int blurY=Math.Max(ey,minY-radius);int blurX2=Math.Min(ex2,maxX+radius);int blurY2=Math.Min(ey2,maxY+radius);
int bw=blurX2-blurX;int bh=blurY2-blurY;if(bw<=0||bh<=0)return;int count=bw*bh;
// mask, src and dst hold one byte per blur-window pixel; the four-byte buffers hold the copied
// art, its blur and the scratch for the horizontal pass.
var mask=new byte[count];var src=new byte[count];var dst=new byte[count];
var interior=new byte[count*4];var blurred=new byte[count*4];var tmp=new byte[count*4];
// Marks halo pixels inside the blur window with 255; overlapping halos stay at 255 rather than
// adding up.
foreach(var rect in textLocal)
{int x0=Math.Max(blurX,rect.x0),y0=Math.Max(blurY,rect.y0);int x1=Math.Min(blurX2,rect.x1),y1=Math.Min(blurY2,rect.y1);
 if(x1>x0&&y1>y0)for(int y=y0;y<y1;y++){int row=(y-blurY)*bw;for(int x=x0;x<x1;x++)mask[row+(x-blurX)]=255;}}
// Antialiased field; integer weights, rounded not floored.
TentBlur(mask,src,dst,bw,bh,1,radius);
// Pre-blur so layered text averages rather than stacking uneven dims.
for(int yy=0;yy<bh;yy++)Buffer.BlockCopy(bytes,(blurY+yy)*stride+blurX*4,interior,yy*bw*4,bw*4);
// Blurs all four channels of the copied window with the same radius; edge pixels repeat outward
// because TentBlur clamps coordinates.
TentBlur(interior,blurred,tmp,bw,bh,4,radius);
// src now holds the softened mask, so m falls from 255 inside halos towards 0 over about radius
// pixels outside them; pixels where it is zero keep their values.
for(int y=0;y<bh;y++)for(int x=0;x<bw;x++)
{int m=src[y*bw+x];if(m==0)continue;int pos=(y*bw+x)*4;int bx=(blurY+y)*stride+(blurX+x)*4;int a=bytes[bx+3];int b=blurred[pos+3];
 // Target alpha is 80% of the blurred alpha, held between 55% and 100% of the original. With a =
 // 200 and b = 160, 80% gives 128, the floor is 110, so 128 stands.
 int dimmed=b*OcclusionDimPercent/100;int floor=a*OcclusionFloorPercent/100;if(dimmed<floor)dimmed=floor;if(dimmed>a)dimmed=a;
 // factor is dimmed/b in 1/256 steps, so scaling the premultiplied blurred colour by it brings
 // that colour to the target alpha: 128*256/160 = 204. A zero blurred alpha gives factor 0 and
 // black.
 int factor=b>0?dimmed*256/b:0;
 // Capping each channel at the original means the result can only darken the pixel.
 int R=Math.Min((blurred[pos]*factor)/256,bytes[bx]);int G=Math.Min((blurred[pos+1]*factor)/256,bytes[bx+1]);int B=Math.Min((blurred[pos+2]*factor)/256,bytes[bx+2]);
 // m and 255-m weight the dimmed and original values; m = 255 replaces the pixel, m = 128 lands
 // about halfway.
 int inv=255-m;
 // Adding 127 before dividing by 255 rounds to nearest instead of truncating.
 bytes[bx]=(byte)((bytes[bx]*inv+R*m+127)/255);bytes[bx+1]=(byte)((bytes[bx+1]*inv+G*m+127)/255);bytes[bx+2]=(byte)((bytes[bx+2]*inv+B*m+127)/255);
 bytes[bx+3]=(byte)((a*inv+dimmed*m+127)/255);}}
// Separable round-trip tent. out must not alias src.
static void TentBlur(byte[]src,byte[]output,byte[]tmp,int width,int height,int channels,int radius)
{if(radius<=0||width<=0||height<=0||channels<=0){Buffer.BlockCopy(src,0,output,0,width*height*channels);return;}
 // Weights are radius+1-|k|, e.g. 1,2,1 for radius 1 and 1,2,3,2,1 for radius 2, summing to
 // (radius+1)^2, so den normalises each pass exactly.
 int den=(radius+1)*(radius+1);
 // Horizontal pass into tmp; samples past either end of a row reuse the edge pixel.
 for(int y=0;y<height;y++)for(int x=0;x<width;x++)
 {int s0=0,s1=0,s2=0,s3=0;for(int k=-radius;k<=radius;k++){int sx=Math.Min(width-1,Math.Max(0,x+k));int w=radius+1-Math.Abs(k);int i=(y*width+sx)*channels;s0+=src[i]*w;if(channels>1){s1+=src[i+1]*w;s2+=src[i+2]*w;s3+=src[i+3]*w;}}
  int o=(y*width+x)*channels;
  // Adding half of den rounds to nearest; a weighted sum is at most 255*den, so the byte cast
  // cannot wrap.
  tmp[o]=(byte)((s0+den/2)/den);
  if(channels>1){tmp[o+1]=(byte)((s1+den/2)/den);tmp[o+2]=(byte)((s2+den/2)/den);tmp[o+3]=(byte)((s3+den/2)/den);}}
 // Vertical pass over tmp's already rounded values, so each output byte is rounded twice.
 for(int y=0;y<height;y++)for(int x=0;x<width;x++)
 {int s0=0,s1=0,s2=0,s3=0;for(int k=-radius;k<=radius;k++){int sy=Math.Min(height-1,Math.Max(0,y+k));int w=radius+1-Math.Abs(k);int i=(sy*width+x)*channels;s0+=tmp[i]*w;if(channels>1){s1+=tmp[i+1]*w;s2+=tmp[i+2]*w;s3+=tmp[i+3]*w;}}
  int o=(y*width+x)*channels;
  output[o]=(byte)((s0+den/2)/den);
  if(channels>1){output[o+1]=(byte)((s1+den/2)/den);output[o+2]=(byte)((s2+den/2)/den);output[o+3]=(byte)((s3+den/2)/den);}}}
// Art composited over the packed ARGB buffer the terminal already holds.
public static void CompositeOver(int[]dst,int width,int height,byte[]src,int srcW,int srcH,int x,int y)
{for(int sy=0;sy<srcH;sy++)
{int dy=y+sy;if(dy<0||dy>=height)continue;
// Source is premultiplied RGBA; each destination channel is scaled by 255-a and the source added,
// clamped at 255, and transparent source pixels are skipped. Out-of-range rows and columns are
// skipped, so art may sit partly off the buffer. The written int has red, green and blue at bits
// 16, 8 and 0 and zero in bits 24 to 31.
for(int sx=0;sx<srcW;sx++){int dx=x+sx;if(dx<0||dx>=width)continue;int o=(sy*srcW+sx)*4;int a=src[o+3];if(a==0)continue;int d=dst[dy*width+dx];int inv=255-a;int Ch(int s,int shift){int v=src[o+s]+(((d>>shift)&255)*inv+127)/255;return v>255?255:v;}dst[dy*width+dx]=(Ch(0,16)<<16)|(Ch(1,8)<<8)|Ch(2,0);}}}
// Key's RGBX buffer: premultiplied source-over.
public static void CompositeOver(byte[]dst,int width,int height,byte[]src,int srcW,int srcH,int x,int y)
{for(int sy=0;sy<srcH;sy++)
{int dy=y+sy;if(dy<0||dy>=height)continue;
// Same operation on four-byte pixels, with alpha accumulated as well: a = 128 over an opaque pixel
// gives 128 + (255*127+127)/255 = 255.
for(int sx=0;sx<srcW;sx++){int dx=x+sx;if(dx<0||dx>=width)continue;int o=(sy*srcW+sx)*4;int a=src[o+3];if(a==0)continue;int d=(dy*width+dx)*4;int inv=255-a;
for(int i=0;i<3;i++){int v=src[o+i]+(dst[d+i]*inv+127)/255;dst[d+i]=(byte)(v>255?255:v);}dst[d+3]=(byte)Math.Min(255,a+(dst[d+3]*inv+127)/255);}}}
/// <summary>
/// Bounds is the union of the states' bounds, the same value ArtBounds returns.
/// </summary>
sealed class Scene{public required string Id{get;init;}public required Dictionary<string,State>States{get;init;}public required RectD Bounds{get;init;}}
/// <summary>
/// Top-level nodes of one state in paint order, plus their combined geometric bounds.
/// </summary>
internal sealed class State{internal required Node[]Nodes{get;init;}internal required RectD Bounds{get;init;}}
/// <summary>
/// Gradient is a class without value equality, so a key matches only the same parsed gradient
/// object paired with an equal ramp.
/// </summary>
readonly record struct GradientKey(Gradient Gradient,CharacterRamp Ramp);
/// <summary>
/// Slot paints take RGB from the ramp, literal ones from the parsed 0xRRGGBB value. Alpha is
/// clamped to 0..1 and rounded half away from zero, so 0.5 gives 128.
/// </summary>
SKColor Colour(Paint paint,CharacterRamp ramp)
{uint hex=paint.Kind==PaintKind.Slot?ramp.Slot(paint.Slot):paint.Hex;
 return new SKColor((byte)((hex>>16)&255),(byte)((hex>>8)&255),(byte)(hex&255),(byte)Math.Clamp(Math.Round(Math.Clamp(paint.Alpha,0,1)*255,MidpointRounding.AwayFromZero),0,255));}
/// <summary>
/// Returns null for a radial gradient with a zero or negative radius, and FillPath then draws
/// nothing. Lookup and insert take the gate separately, so two threads may each build a shader for
/// the same key.
/// </summary>
SKShader? Shader(Gradient gradient,CharacterRamp ramp)
{if(gradient.Kind is GradientKind.Radial{Rx:<=0}or GradientKind.Radial{Ry:<=0})return null;var key=new GradientKey(gradient,ramp);lock(gate)if(shaders.TryGetValue(key,out var cached))return cached;
var colours=new SKColor[gradient.Stops.Length];var offsets=new float[gradient.Stops.Length];
for(int i=0;i<gradient.Stops.Length;i++)
{var stop=gradient.Stops[i];uint hex=stop.Paint.Kind==PaintKind.Slot?ramp.Slot(stop.Paint.Slot):stop.Paint.Hex;double alpha=stop.Paint.Alpha*stop.Opacity*gradient.Alpha;
 colours[i]=new SKColor((byte)((hex>>16)&255),(byte)((hex>>8)&255),(byte)(hex&255),(byte)Math.Clamp(Math.Round(Math.Clamp(alpha,0,1)*255,MidpointRounding.AwayFromZero),0,255));offsets[i]=(float)stop.Offset;
}
// Linear gradients use their end points in scene space directly. Radial ones are built as a unit
// circle at the origin, which FillPath moves and stretches to the centre and radii. Both clamp to
// the end colours outside the stop range.
var shader=gradient.Kind is GradientKind.Linear l?SKShader.CreateLinearGradient(new SKPoint((float)l.X1,(float)l.Y1),new SKPoint((float)l.X2,(float)l.Y2),colours,offsets,SKShaderTileMode.Clamp):SKShader.CreateRadialGradient(new SKPoint(0,0),1,colours,offsets,SKShaderTileMode.Clamp);
// The cache is emptied wholesale once it holds more than 1024 shaders instead of evicting single
// entries.
lock(gate){if(shaders.Count>1024)shaders.Clear();shaders[key]=shader;}return shader;
}
// MARK: - Scene interpretation. Silent miss, never a fallback.
static ScenePath? ParsePath(string text)
{
    // Accepts only absolute M, L, C and Z commands separated by whitespace; commas, relative
    // commands and other letters fail the whole path. Bounds take every point, cubic control
    // points included; those contain the curve, so the box may exceed the drawn shape.
    var bytes=Encoding.UTF8.GetBytes(text);int index=0;var path=new SKPath();bool open=false;
    double minX=double.MaxValue,minY=double.MaxValue,maxX=double.MinValue,maxY=double.MinValue;
    void Point(double x,double y){minX=Math.Min(minX,x);maxX=Math.Max(maxX,x);minY=Math.Min(minY,y);maxY=Math.Max(maxY,y);}
    bool AtEnd()=>index>=bytes.Length;
    void Skip(){while(index<bytes.Length&&(bytes[index]==' '||bytes[index]=='\t'||bytes[index]=='\n'||bytes[index]=='\r'))index++;}
    // Reads an optional sign, digits with an optional fraction, and an optional exponent. With no
    // mantissa digit, or an exponent marker lacking digits, index is restored and null returned:
    // "-.5" parses, "." and "1e" do not.
    double? Number()
    {
        Skip();int start=index;
        if(index<bytes.Length&&(bytes[index]=='-'||bytes[index]=='+'))index++;
        bool digits=false;while(index<bytes.Length&&bytes[index]>='0'&&bytes[index]<='9'){index++;digits=true;}
        if(index<bytes.Length&&bytes[index]=='.'){index++;while(index<bytes.Length&&bytes[index]>='0'&&bytes[index]<='9'){index++;digits=true;}}
        if(!digits){index=start;return null;}
        if(index<bytes.Length&&(bytes[index]=='e'||bytes[index]=='E'))
        {index++;if(index<bytes.Length&&(bytes[index]=='-'||bytes[index]=='+'))index++;bool exponentDigits=false;
         while(index<bytes.Length&&bytes[index]>='0'&&bytes[index]<='9'){index++;exponentDigits=true;}if(!exponentDigits){index=start;return null;}}
        // Invariant culture keeps "." as the decimal separator whatever the process locale.
        return double.TryParse(Encoding.UTF8.GetString(bytes,start,index-start),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double value)?value:null;
    }
    while(true)
    {
        Skip();if(AtEnd())break;byte command=bytes[index++];
        switch(command)
        {
            // MoveTo begins a subpath and sets open, which L and C require, so a path cannot start
            // with either.
            case (byte)'M'
            :if(Number()is not {}x2||Number()is not {}y2)return null;path.MoveTo((float)x2,(float)y2);Point(x2,y2);open=true;break;
            case (byte)'L'
            :if(!open||Number()is not {}xl||Number()is not {}yl)return null;path.LineTo((float)xl,(float)yl);Point(xl,yl);break;
            case (byte)'C'
            :if(!open||Number()is not {}a1||Number()is not {}b1||Number()is not {}a2||Number()is not {}b2||Number()is not {}a3||Number()is not {}b3)return null;path.CubicTo((float)a1,(float)b1,(float)a2,(float)b2,(float)a3,(float)b3);Point(a1,b1);Point(a2,b2);Point(a3,b3);break;
            // Z leaves open set, so later L or C commands are accepted without a new M.
            case (byte)'Z'
            :path.Close();break;
            default
            :return null;
        }
        // Each command consumes a fixed count of numbers; if anything but a command letter or the
        // end follows, the loop stops and the check below rejects the path, so implicitly repeated
        // coordinate pairs are not read.
        Skip();if(AtEnd()||bytes[index]is not((byte)'M'or(byte)'L'or(byte)'C'or(byte)'Z'))break;
    }
    // Leftover input or a path with no M yields null, which in turn rejects the node and the whole
    // scene.
    if(!AtEnd()||!open)return null;
    var rect=minX<=maxX&&minY<=maxY?RectD.Make(minX,minY,maxX-minX,maxY-minY):RectD.Null;
    return new(){Path=path,Bounds=rect};
}
internal sealed class ScenePath{public required SKPath Path{get;init;}public required RectD Bounds{get;init;}}
internal enum NodeKind{Group,Shape}
/// <summary>
/// Groups use Matrix, Clip and Children; shapes use Path, Bounds, Fill and Stroke; Opacity and
/// Animation apply to both.
/// </summary>
internal sealed class Node
{
    public NodeKind Kind;public double Opacity=1;public SKMatrix Matrix;public ScenePath[]Clip=Array.Empty<ScenePath>();public Node[]Children=Array.Empty<Node>();
    public ScenePath? Path;public RectD Bounds;public Paint? Fill;public Stroke? Stroke;public Animation? Animation;
}
internal enum PaintKind{Slot,Literal,Linear,Radial}
/// <summary>
/// Slot and Literal are flat colours; Linear and Radial carry a Gradient whose stops BuildGradient
/// restricts to flat paints.
/// </summary>
internal sealed class Paint
{public PaintKind Kind;public int Slot;public uint Hex;public double Alpha=1;public Gradient? Gradient;public bool IsFlat=>Kind is PaintKind.Slot or PaintKind.Literal;}
/// <summary>
/// Kind starts as a zero-length linear gradient until BuildGradient sets it from the JSON.
/// </summary>
internal sealed class Gradient{public bool Linear;public GradientKind Kind=new GradientKind.Linear(0,0,0,0);public GradientStop[]Stops=Array.Empty<GradientStop>();public double Alpha=1;}
internal abstract record GradientKind
{
public sealed record Linear(double X1,double Y1,double X2,double Y2):GradientKind;
public sealed record Radial(double Cx,double Cy,double Rx,double Ry):GradientKind;
}
internal sealed class GradientStop{public double Offset;public double Opacity=1;public required Paint Paint;}
internal sealed class Stroke{public required Paint Paint;public double Width=1;public SKStrokeCap Cap;public SKStrokeJoin Join;public float[]?Dash;}
/// <summary>
/// Either a step function of Count levels or a cubic Bézier from (0,0) to (1,1) with control points
/// (X1,Y1) and (X2,Y2).
/// </summary>
internal sealed class Easing{public bool IsSteps;public double X1,Y1,X2,Y2;public int Count;
/// <summary>
/// Steps floor to the lower level: 4 steps at u 0.6 give floor(2.4)/4 = 0.5, reaching 1 only at u
/// 1. A curve is bisected 20 times to find the parameter whose x equals u within about one
/// millionth, then its y is returned; this relies on x rising with the parameter, as it does when
/// X1 and X2 lie in 0..1.
/// </summary>
public double Value(double u){double x=Math.Clamp(u,0,1);if(IsSteps){if(x>=1)return 1;return Math.Floor(x*Count)/Count;}if(x<=0)return 0;if(x>=1)return 1;double low=0,high=1;for(int i=0;i<20;i++){double middle=(low+high)/2;if(Bezier(middle,X1,X2)<x)low=middle;else high=middle;}return Bezier((low+high)/2,Y1,Y2);}
/// <summary>
/// One coordinate of the cubic whose end values are 0 and 1, in Bernstein form.
/// </summary>
static double Bezier(double t,double a,double b){double c=1-t;return 3*c*c*t*a+3*c*t*t*b+t*t*t;}}
/// <summary>
/// Kind is translate, scale or rotate once BuildAnimation has checked it, with 2, 2 and 1 values
/// respectively.
/// </summary>
internal sealed class TransformOp{public required string Kind;public required double[]Values;}
internal sealed class Keyframe{public double T;public double Opacity=1;public TransformOp[]Transform=Array.Empty<TransformOp>();}
/// <summary>
/// Ox and Oy are the pivot for every transform; Frames run from T 0 to T 1, each with the same list
/// of ops.
/// </summary>
internal sealed class Animation{public double Duration;public required Easing Easing;public double Ox,Oy;public Keyframe[]Frames=Array.Empty<Keyframe>();}
// Silent miss. Values outside viewBox 0 0 120 120 are incompatible.
Scene? LoadScene(string id)
{if(!ValidId(id))return null;lock(gate){
 // After a corruption report nothing is read again.
 if(scenesUnavailable)return null;
 // Hits and misses are both cached, so an absent or invalid id is looked up once until
 // SetSceneData clears it.
 if(scenes.TryGetValue(id,out var cached))return cached;if(missing.Contains(id))return null;
 // Overrides first, then a non-empty directory, else the embedded resource.
 sceneOverrides.TryGetValue(id,out var data);
 // The file is read only if the directory is non-empty and id.json exists there; read errors
 // propagate to the caller.
 if(data==null&&SceneDirectory is{Length:>0}directory)
 {var file=Path.Combine(directory,id+".json");if(File.Exists(file))data=File.ReadAllBytes(file);}
 // Resource names are ResourcePrefix plus id plus ".json".
 if(data==null)
 {using var stream=typeof(CharacterRenderer).Assembly.GetManifestResourceStream(ResourcePrefix+id+".json");if(stream!=null){using var memory=new MemoryStream();stream.CopyTo(memory);data=memory.ToArray();}}
 // Parse failures are recorded in missing exactly like absent data.
 if(data==null){missing.Add(id);return null;}var scene=ParseScene(data);if(scene==null){missing.Add(id);return null;}scenes[id]=scene;return scene;}}
/// <summary>
/// Ids must be non-empty and use only lowercase ASCII letters, digits and '-', so id plus ".json"
/// carries no path separators or extra dots into Path.Combine or the resource name. A null id
/// throws here.
/// </summary>
static bool ValidId(string id){if(id.Length==0)return false;foreach(char c in id)if(!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='-'))return false;return true;}
static Scene? ParseScene(byte[]data)
{
    // Malformed JSON gives null; nesting deeper than 256 levels also fails to parse.
    JsonDocument document;try{document=JsonDocument.Parse(data,new JsonDocumentOptions{MaxDepth=256});}catch(JsonException){return null;}using(document)
    {if(document.RootElement is not{ValueKind:JsonValueKind.Object}root)return null;if(Number(root,"formatVersion")!=1)return null;
     if(!root.TryGetProperty("viewBox",out var viewBoxElement)||viewBoxElement.ValueKind!=JsonValueKind.Array||viewBoxElement.GetArrayLength()!=4)return null;
     var viewBox=viewBoxElement.EnumerateArray().Select(e=>e.ValueKind==JsonValueKind.Number?e.GetDouble():double.NaN).ToArray();if(viewBox.Any(double.IsNaN)||viewBox[0]!=0||viewBox[1]!=0||viewBox[2]!=120||viewBox[3]!=120)return null;
     if(!root.TryGetProperty("id",out var idElement)||idElement.ValueKind!=JsonValueKind.String)return null;
     if(!root.TryGetProperty("states",out var stateArray)||stateArray.ValueKind!=JsonValueKind.Object)return null;var id=idElement.GetString();
     var states=new Dictionary<string,State>(StringComparer.Ordinal);
     // Each state needs a nodes array, and one invalid node anywhere fails the scene. A state name
     // repeated in the JSON overwrites the earlier entry.
     foreach(var item in stateArray.EnumerateObject()){if(item.Value.ValueKind is not JsonValueKind.Object||!item.Value.TryGetProperty("nodes",out var nodeArray)||nodeArray.ValueKind!=JsonValueKind.Array)return null;var nodes=BuildNodes(nodeArray);if(nodes==null)return null;states[item.Name]=new(){Nodes=nodes,Bounds=BoundsOf(nodes)};}
     // A scene with no states keeps RectD.Null as its bounds.
     RectD bounds=RectD.Null;foreach(var state in states.Values)bounds=bounds.Union(state.Bounds);
     return new Scene{Id=id!,States=states,Bounds=bounds};
    }
}
static RectD BoundsOf(Node[] nodes){RectD bounds=RectD.Null;foreach(var node in nodes)bounds=bounds.Union(BoundsOf(node));return bounds;}
/// <summary>
/// Shape bounds come from path points, grown by half the stroke width on each side when stroked.
/// Group bounds map the children's union through the group matrix; clip, opacity and animation are
/// not considered.
/// </summary>
static RectD BoundsOf(Node node)
{if(node.Kind==NodeKind.Shape){var rect=node.Bounds;if(node.Stroke is {}s&&!rect.IsNull)rect=rect.Inset(s.Width/2,s.Width/2);return rect;}
 var inner=BoundsOf(node.Children);if(!inner.IsNull)return Transform(inner,node.Matrix);return RectD.Null;}
/// <summary>
/// Maps the min and max corners and takes the box between them; with translation and scale this is
/// exact, e.g. scale 2 and shift 10 turn X 0..5 into 10..20.
/// </summary>
static RectD Transform(RectD r,SKMatrix m){
    double x1=m.ScaleX*r.MinX+m.SkewX*r.MinY+m.TransX;double y1=m.SkewY*r.MinX+m.ScaleY*r.MinY+m.TransY;
    double x2=m.ScaleX*r.MaxX+m.SkewX*r.MaxY+m.TransX;double y2=m.SkewY*r.MaxX+m.ScaleY*r.MaxY+m.TransY;
    return RectD.Make(Math.Min(x1,x2),Math.Min(y1,y2),Math.Abs(x2-x1),Math.Abs(y2-y1));}
/// <summary>
/// A JSON null counts as absent, so optional fields may be written as null.
/// </summary>
static JsonElement? Prop(JsonElement e,string name)=>e.TryGetProperty(name,out var v)&&v.ValueKind!=JsonValueKind.Null?v:null;
static double? Number(JsonElement e,string name)=>Prop(e,name) is{ValueKind:JsonValueKind.Number}v?v.GetDouble():null;
static string? String(JsonElement e,string name)=>Prop(e,name) is{ValueKind:JsonValueKind.String}v?v.GetString():null;
/// <summary>
/// Fails on a non-array or any non-number element; an empty array succeeds with no values.
/// </summary>
static bool TryNumbers(JsonElement e,out double[]values){values=Array.Empty<double>();if(e.ValueKind!=JsonValueKind.Array)return false;var temp=new List<double>(e.GetArrayLength());foreach(var v in e.EnumerateArray()){if(v.ValueKind!=JsonValueKind.Number)return false;temp.Add(v.GetDouble());}values=temp.ToArray();return true;}
/// <summary>
/// Nodes are kept in array order, which is paint order. An element that is not a group or shape, or
/// fails its own checks, makes the whole result null.
/// </summary>
static Node[]?BuildNodes(JsonElement array)
{
    var nodes=new List<Node>(array.GetArrayLength());
    foreach(var element in array.EnumerateArray())
    {
        if(element.ValueKind!=JsonValueKind.Object)return null;var type=String(element,"type");
        if(type=="group")
        {
            var matrix=SKMatrix.Identity;if(Prop(element,"matrix") is {}matrixElement)
            {if(!TryNumbers(matrixElement,out var entries)||entries.Length!=6)return null;matrix=new((float)entries[0],(float)entries[2],(float)entries[4],(float)entries[1],(float)entries[3],(float)entries[5],0,0,1);}
            // Clip paths use the same syntax as shape paths; DrawNode later combines all of a
            // group's clips into one path.
            var clips=new List<ScenePath>();if(Prop(element,"clip") is {}clipElement){if(clipElement.ValueKind!=JsonValueKind.Array)return null;foreach(var c in clipElement.EnumerateArray()){if(c.ValueKind!=JsonValueKind.String)return null;var path=ParsePath(c.GetString()!);if(path==null)return null;clips.Add(path);}}
            Node[]? children=null;if(Prop(element,"nodes") is {}nodeElement){if(nodeElement.ValueKind!=JsonValueKind.Array)return null;children=BuildNodes(nodeElement);}children??=Array.Empty<Node>();
            Animation? animation=null;if(Prop(element,"animation") is {}animationElement){animation=BuildAnimation(animationElement);if(animation==null)return null;}
            // Group opacity is not range-checked; values of 1 or more draw without a layer and
            // LayerPaint clamps the rest.
            nodes.Add(new(){Kind=NodeKind.Group,Matrix=matrix,Opacity=Number(element,"opacity")??1,Clip=clips.ToArray(),Children=children,Animation=animation});
        }
        else if(type=="shape")
        {
            // A shape must have a valid path; fill and stroke are optional, so a shape with
            // neither draws nothing but still adds to bounds.
            var path=String(element,"path")is{}text?ParsePath(text):null;if(path==null)return null;
            Animation? animation=null;if(Prop(element,"animation") is {}animationElement){animation=BuildAnimation(animationElement);if(animation==null)return null;}
            Paint? fill=null;if(Prop(element,"fill") is {}fillElement){fill=BuildPaint(fillElement);if(fill==null)return null;}
            Stroke? stroke=null;if(Prop(element,"stroke") is {}strokeElement){stroke=BuildStroke(strokeElement);if(stroke==null)return null;}
            nodes.Add(new(){Kind=NodeKind.Shape,Path=path,Bounds=path.Bounds,Fill=fill,Stroke=stroke,Opacity=Number(element,"opacity")??1,Animation=animation});
        }
        else return null;
    }
    return nodes.ToArray();
}
static Stroke? BuildStroke(JsonElement spec)
{
    // A stroke needs a paint; missing or unknown cap and join fall back to butt and miter, width
    // defaults to 1, and an empty dash array means a solid line.
    if(Prop(spec,"paint") is not {}paintElement)return null;if(BuildPaint(paintElement)is not{}paint)return null;
    var cap=String(spec,"cap") switch{"round"=>SKStrokeCap.Round,"square"=>SKStrokeCap.Square,_=>SKStrokeCap.Butt};
    var join=String(spec,"join") switch{"round"=>SKStrokeJoin.Round,"bevel"=>SKStrokeJoin.Bevel,_=>SKStrokeJoin.Miter};
    double width=Number(spec,"width")??1;
    float[]?dash=null;if(Prop(spec,"dash") is {}dashElement){if(!TryNumbers(dashElement,out var values))return null;if(values.Length>0)dash=values.Select(v=>(float)v).ToArray();}
    return new(){Paint=paint,Width=width,Cap=cap,Join=join,Dash=dash};
}
static Paint? BuildPaint(JsonElement spec)
{
    // Alpha defaults to 1 and is clamped only when colours are formed.
    if(spec.ValueKind!=JsonValueKind.Object)return null;var kind=String(spec,"kind");double alpha=Number(spec,"alpha")??1;
    switch(kind)
    {
        // Slot names index the ramp from deep (0) to accent (5); any other name fails the paint.
        case"slot"
        :var slot=String(spec,"slot")switch{"deep"=>0,"dark"=>1,"mid"=>2,"light"=>3,"hi"=>4,"accent"=>5,_=>default(int?)};if(slot==null)return null;
          return new(){Kind=PaintKind.Slot,Slot=slot.Value,Alpha=alpha};
        case"literal"
        :if(ParseHex(String(spec,"hex"))is not {}hex)return null;return new(){Kind=PaintKind.Literal,Hex=hex,Alpha=alpha};
        case"linear"or"radial"
        :if(BuildGradient(spec,kind=="linear")is not {}gradient)return null;return new(){Kind=kind=="linear"?PaintKind.Linear:PaintKind.Radial,Gradient=gradient,Alpha=alpha};
    }
    return null;
}
static Gradient? BuildGradient(JsonElement spec,bool linear)
{
    // Stops must be a non-empty array with offsets in 0..1 that never decrease, and each stop
    // needs an opacity and a flat paint, so gradients cannot nest.
    if(Prop(spec,"stops") is not{ValueKind:JsonValueKind.Array}array||array.GetArrayLength()==0)return null;
    var stops=new List<GradientStop>(array.GetArrayLength());double previous=-1;
    foreach(var entry in array.EnumerateArray())
    {
        if(entry.ValueKind!=JsonValueKind.Object)return null;double?offset=Number(entry,"offset"),opacity=Number(entry,"opacity");
        if(offset==null||offset<0||offset>1||offset<previous||opacity==null)return null;previous=offset.Value;
        if(Prop(entry,"paint") is not {}paintElement||BuildPaint(paintElement) is not {IsFlat:true}paint)return null;
        stops.Add(new(){Offset=offset.Value,Paint=paint,Opacity=opacity.Value});
    }
    var gradient=new Gradient{Stops=stops.ToArray(),Linear=linear,Alpha=Number(spec,"alpha")??1};
    // Missing coordinates default to 0; a radial gradient left with a zero radius later produces
    // no shader.
    gradient.Kind=linear?new GradientKind.Linear(Number(spec,"x1")??0,Number(spec,"y1")??0,Number(spec,"x2")??0,Number(spec,"y2")??0):new GradientKind.Radial(Number(spec,"cx")??0,Number(spec,"cy")??0,Number(spec,"rx")??0,Number(spec,"ry")??0);
    return gradient;
}
// #rrggbb to storage bytes big-endian: 0xRRGGBB.
static uint? ParseHex(string?text)
{
    // Requires "#" and six hex digits in either case: "#1a2B3c" gives 0x1A2B3C, and shorthand or
    // alpha forms are rejected.
    if(text==null||text.Length!=7||text[0]!='#')return null;uint value=0;
    foreach(char c in text.AsSpan(1)){uint n=c switch{>='0'and<='9'=>(uint)(c-'0'),>='A'and<='F'=>(uint)(c-'A'+10),>='a'and<='f'=>(uint)(c-'a'+10),_=>uint.MaxValue};if(n==uint.MaxValue)return null;value=(value<<4)|n;}
    return value;
}
static Animation? BuildAnimation(JsonElement spec)
{
    // Only endless loops with a positive duration are accepted.
    if(spec.ValueKind!=JsonValueKind.Object)return null;double duration=Number(spec,"duration")??0;
    if(!(duration>0)||String(spec,"iterations")!="infinite")return null;
    // origin must be exactly two numbers, used as the pivot for every transform.
    if(Prop(spec,"origin") is not {}origin||!TryNumbers(origin,out var o)||o.Length!=2)return null;
    if(Prop(spec,"easing") is not {ValueKind:JsonValueKind.Object}easingElement)return null;
    Easing easing;switch(String(easingElement,"type"))
    {
        case"cubic-bezier"
        :if(Number(easingElement,"x1")is not {}x1||Number(easingElement,"y1")is not {}y1||Number(easingElement,"x2")is not {}x2||Number(easingElement,"y2")is not {}y2)return null;
         easing=new(){IsSteps=false,X1=x1,Y1=y1,X2=x2,Y2=y2};break;
        // A fractional step count is truncated, so 3.7 gives 3 steps.
        case"steps"
        :if(Number(easingElement,"count") is not {}count||count<=0)return null;easing=new(){IsSteps=true,Count=(int)count};break;
        default:return null;
    }
    if(Prop(spec,"keyframes") is not {ValueKind:JsonValueKind.Array}keyframeArray)return null;
    // shape records the first frame's op list; every later frame must repeat the same ops in the
    // same order so Sample can pair them up.
    var frames=new List<Keyframe>(keyframeArray.GetArrayLength());double previous=-1;TransformOp[]?shape=null;
    foreach(var frameElement in keyframeArray.EnumerateArray())
    {
        if(frameElement.ValueKind!=JsonValueKind.Object)return null;
        double?time=Number(frameElement,"t"),opacity=Number(frameElement,"opacity");
        // Times must lie in 0..1 and never decrease; equal times are allowed and form a
        // zero-length segment.
        if(time==null||time<0||time>1||time<previous||opacity==null||opacity<0||opacity>1)return null;previous=time.Value;
        if(Prop(frameElement,"transform") is not {ValueKind:JsonValueKind.Array}transformArray)return null;
        var transforms=new List<TransformOp>(transformArray.GetArrayLength());
        foreach(var transformElement in transformArray.EnumerateArray())
        {
            if(transformElement.ValueKind!=JsonValueKind.Object)return null;var op=String(transformElement,"op");
            if(Prop(transformElement,"v") is not {}valuesElement||!TryNumbers(valuesElement,out var values))return null;
            // A missing op becomes an empty kind, which fails the value count check below.
            transforms.Add(new TransformOp{Kind=op??"",Values=values});
        }
        if(shape==null)shape=transforms.ToArray();
        if(transforms.Count!=shape.Length)return null;
        // Value counts must match the op: translate and scale take two, rotate one; any other op
        // maps to -1 and fails.
        for(int i=0;i<transforms.Count;i++)if(transforms[i].Kind!=shape[i].Kind||transforms[i].Values.Length!=shape[i].Values.Length||transforms[i].Values.Length!=TransformValueCount(transforms[i].Kind))return null;
        frames.Add(new(){T=time.Value,Opacity=opacity.Value,Transform=transforms.ToArray()});
    }
    // At least two frames, starting exactly at 0 and ending exactly at 1, so every phase falls
    // inside some segment.
    if(frames.Count<2||frames[0].T!=0||frames[^1].T!=1)return null;
    return new(){Duration=duration,Easing=easing,Ox=o[0],Oy=o[1],Frames=frames.ToArray()};
}
static int TransformValueCount(string op)=>op switch{"translate"or"scale"=>2,"rotate"=>1,_=>-1};
/// <summary>
/// Recursively draws one node onto a canvas already scaled to scene units. Each branch saves before
/// changing matrix, clip or layer and restores at the end, so nothing leaks to siblings; Sample's
/// transforms rely on that save.
/// </summary>
void DrawNode(SKCanvas canvas,Node node,CharacterRamp ramp,double time,DemoLoopClock?clock,double seedOffset)
{
    if(node.Kind==NodeKind.Group)
    {
        // The static matrix applies first, then the animation around its origin, so animated
        // motion happens in the group's local space.
        canvas.Save();if(!node.Matrix.IsIdentity){var matrix=node.Matrix;canvas.Concat(ref matrix);}
        double factor=node.Animation is {}a?Sample(canvas,a,time,clock,seedOffset):1;
        // An offscreen layer is used only when combined alpha is visibly below 1, so children fade
        // together as one image.
        double alpha=node.Opacity*factor;bool layer=alpha<0.999;if(layer)canvas.SaveLayer(LayerPaint(alpha));
        // The clip is applied after the animation transform, so it moves with the animated
        // content, and it intersects any clip from outer groups.
        if(node.Clip.Length!=0){using var clipPath=new SKPath();foreach(var path in node.Clip)clipPath.AddPath(path.Path);canvas.ClipPath(clipPath,SKClipOperation.Intersect,true);}
        foreach(var child in node.Children)DrawNode(canvas,child,ramp,time,clock,seedOffset);
        if(layer)canvas.Restore();canvas.Restore();return;
    }
    canvas.Save();
    // Shape opacity times keyframe opacity; fill and stroke share one layer, so where they overlap
    // the fade is not applied twice.
    double animation=node.Animation is {}shapeAnimation?Sample(canvas,shapeAnimation,time,clock,seedOffset):1;double shapeAlpha=node.Opacity*animation;bool shapeLayer=shapeAlpha<0.999;
    if(shapeAlpha<0.999)canvas.SaveLayer(LayerPaint(shapeAlpha));
    // Fill is drawn before stroke, so the stroke sits on top.
    if(node.Fill is {}fill)FillPath(canvas,node.Path!.Path,fill,ramp);if(node.Stroke is {}stroke)StrokePath(canvas,node.Path!.Path,stroke,ramp);
    if(shapeLayer)canvas.Restore();canvas.Restore();
}
// Layer alpha rounded to the nearest byte.
static SKPaint LayerPaint(double alpha)
{byte value=(byte)Math.Clamp(Math.Round(alpha*255,MidpointRounding.AwayFromZero),0,255);
 // SaveLayer takes this paint's alpha as the layer opacity, e.g. alpha 0.5 gives 128.
 return new SKPaint{Color=new(0,0,0,value)};}
// MARK: - Runtime. Clock, easing, colour, gradient fill, and stroke.
void FillPath(SKCanvas canvas,SKPath path,Paint paint,CharacterRamp ramp)
{
    // Flat paints fill the path directly with one colour.
    if(paint.Kind is PaintKind.Slot or PaintKind.Literal)
    {
        using var skPaint=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Color=Colour(paint,ramp)};
        canvas.DrawPath(path,skPaint);
    }
    else
    {
        // Gradient fills clip to the path and flood the clip with the shader, so gradient
        // coordinates are independent of the path's geometry.
        if(Shader(paint.Gradient!,ramp)is not {}shader)return;
        canvas.Save();canvas.ClipPath(path,SKClipOperation.Intersect,true);
        using var skPaint=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Fill,Shader=shader};
        if(paint.Gradient!.Kind is GradientKind.Radial rg)
        {
            // Moves the unit-circle shader to the centre and stretches it by the radii: rx 10 and
            // ry 5 give an ellipse 20 units wide and 10 tall.
            canvas.Translate((float)rg.Cx,(float)rg.Cy);canvas.Scale((float)rg.Rx,(float)rg.Ry);
        }
        canvas.DrawPaint(skPaint);
        canvas.Restore();
    }
}
/// <summary>
/// Strokes always use one flat colour.
/// </summary>
void StrokePath(SKCanvas canvas,SKPath path,Stroke stroke,CharacterRamp ramp)
{
    var paint=stroke.Paint;
    // Colour cannot follow a gradient instance; a gradient represents its first flat stop.
    if(paint.Kind is PaintKind.Linear or PaintKind.Radial){if(paint.Gradient is not{Stops.Length:>0})return;paint=paint.Gradient.Stops[0].Paint;}
    // Width, cap and join come straight from the parsed stroke, in scene units because the canvas
    // is already scaled.
    using var skPaint=new SKPaint{IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=(float)stroke.Width,StrokeCap=stroke.Cap,StrokeJoin=stroke.Join,Color=Colour(paint,ramp)};
    // Dash intervals start at phase 0, so the pattern begins at the path's start.
    if(stroke.Dash is {Length:>0}dash)skPaint.PathEffect=SKPathEffect.CreateDash(dash,0);
    canvas.DrawPath(path,skPaint);
}
// Applies the transform first, opacity last.
static double Sample(SKCanvas canvas,Animation animation,double time,DemoLoopClock?clock=null,double seedOffset=0)
{
    // Picks the segment whose start time is at or before the phase; a phase at or past the last
    // time uses the final segment.
    double phase=Phase(time,animation.Duration,clock,seedOffset);var frames=animation.Frames;int segment=0;
    if(phase>=frames[^1].T)segment=frames.Length-2;else while(segment+1<frames.Length-1&&phase>=frames[segment+1].T)segment++;
    // u is the position within the segment: frames at 0 and 0.5 with phase 0.25 give u 0.5. A
    // zero-length segment gives u 0, and the one easing is applied to every segment.
    var from=frames[segment];var to=frames[segment+1];double span=to.T-from.T;double u=span>0?(phase-from.T)/span:0;double eased=animation.Easing.Value(u);
    double opacity=from.Opacity+(to.Opacity-from.Opacity)*eased;
    // Ops are wrapped between a move to the origin and a move back, so scale and rotate pivot
    // around (Ox, Oy); these changes stay on the canvas until the caller restores it.
    canvas.Translate((float)animation.Ox,(float)animation.Oy);
    for(int i=0;i<from.Transform.Length;i++)
    {
        // Each value is interpolated between the paired ops with the eased u.
        var start=from.Transform[i];var end=to.Transform[i];double Mix(int k)=>start.Values[k]+(end.Values[k]-start.Values[k])*eased;
        switch(start.Kind)
        {case"translate":canvas.Translate((float)Mix(0),(float)Mix(1));break;case"scale":canvas.Scale((float)Mix(0),(float)Mix(1));break;case"rotate":canvas.RotateDegrees((float)Mix(0));break;
}}
    // Opacity interpolated the same way is clamped to 0..1 for DrawNode to multiply with node
    // opacity.
    canvas.Translate((float)(-animation.Ox),(float)(-animation.Oy));return Math.Clamp(opacity,0,1);
}
// Loop phase in [0,1). A demo clock, when given, drives the phase instead of `time`.
static double Phase(double time,double duration,DemoLoopClock?clock=null,double seedOffset=0)
{
    // With a demo clock, rate is the whole number of loops per minute nearest 60/duration, at
    // least 1, so every animation returns to phase 0 every 60 clock seconds. Duration 2.5 gives
    // rate 24, and PhaseSeconds 5 gives tick 2, phase 0.
    if(clock is {}k)
    {
        double rate=Math.Max(1,Math.Round(60/duration,MidpointRounding.AwayFromZero));
        double tick=rate*k.PhaseSeconds/60+seedOffset*rate/60;
        return tick-Math.Floor(tick);
    }
    // A non-finite time pins the phase to 0.
    if(!double.IsFinite(time))return 0;
    // The remainder keeps the sign of time, so negative values are shifted up: time -0.5 with
    // duration 2 gives -0.25, then 0.75.
    double value=(time%duration)/duration;if(value<0)value+=1;return value;
}
// FNV-1a of the uid's UTF-8 bytes, reduced to an offset in [0,10) seconds.
public static double AnimationOffset(string uid){ulong h=14695981039346656037UL;foreach(byte b in System.Text.Encoding.UTF8.GetBytes(uid))h=(h^b)*1099511628211UL;return(h%10000UL)/1000.0;}
// Offsets playback by the uid's animation offset.
static double AnimationClock(double time,string?uid)=>string.IsNullOrEmpty(uid)?time:time+AnimationOffset(uid);
// The same offset shifts the demo clock phase, when the uid is non-empty.
static double SeedOffset(string?uid)=>string.IsNullOrEmpty(uid)?0:AnimationOffset(uid);
}
