/*
 * Stand-in for the libjpeg-turbo 3 API (Veltaro.Render's TurboJpeg.cs) on machines whose
 * system library is TurboJPEG 2.x (Debian's libturbojpeg0). It exports exactly the tj3*
 * functions TurboJpeg.cs calls and hands the work on to the 2.x API (tjCompress2,
 * tjDecompressHeader3, tjDecompress2). The build (Veltaro.Render's csproj) compiles it
 * into the output as libturbojpeg.so, the name DllImport("turbojpeg") finds first.
 * It is not part of the product; Windows builds use the real libjpeg-turbo.
 */
#include <stdlib.h>
#include <string.h>
#include <turbojpeg.h>

/* The 3.x parameter numbers TurboJpeg.cs passes (TJPARAM_*). */
enum { P_NOREALLOC = 2, P_QUALITY = 3, P_SUBSAMP = 4, P_JPEGWIDTH = 5, P_JPEGHEIGHT = 6, P_OPTIMIZE = 11, P_COUNT = 32 };
enum { INIT_COMPRESS = 0, INIT_DECOMPRESS = 1 };

/* A 3.x handle: the 2.x handle plus the parameters 3.x keeps on the handle. */
typedef struct {
  tjhandle inner;
  int params[P_COUNT];
  char error[200];
} tj3_handle;

void *tj3InitVersion(int initType, int version)
{
  (void)version;
  tj3_handle *h = calloc(1, sizeof(tj3_handle));
  if (!h) return NULL;
  h->inner = initType == INIT_COMPRESS ? tjInitCompress() : initType == INIT_DECOMPRESS ? tjInitDecompress() : NULL;
  if (!h->inner) { free(h); return NULL; }
  h->params[P_QUALITY] = -1;
  h->params[P_SUBSAMP] = -1;
  return h;
}

void tj3Destroy(void *handle)
{
  tj3_handle *h = handle;
  if (!h) return;
  if (h->inner) tjDestroy(h->inner);
  free(h);
}

char *tj3GetErrorStr(void *handle)
{
  tj3_handle *h = handle;
  if (h && h->error[0]) return h->error;
  return tjGetErrorStr2(h ? h->inner : NULL);
}

int tj3Set(void *handle, int param, int value)
{
  tj3_handle *h = handle;
  if (!h || param < 0 || param >= P_COUNT) return -1;
  if (param == P_QUALITY && (value < 1 || value > 100)) { strcpy(h->error, "tj3Set(): quality out of range"); return -1; }
  h->error[0] = 0;
  h->params[param] = value;
  return 0;
}

int tj3Get(void *handle, int param)
{
  tj3_handle *h = handle;
  if (!h || param < 0 || param >= P_COUNT) return -1;
  return h->params[param];
}

size_t tj3JPEGBufSize(int width, int height, int jpegSubsamp)
{
  unsigned long size = tjBufSize(width, height, jpegSubsamp);
  return size == (unsigned long)-1 ? 0 : (size_t)size;
}

int tj3Compress8(void *handle, const unsigned char *srcBuf, int width, int pitch, int height, int pixelFormat,
                 unsigned char **jpegBuf, size_t *jpegSize)
{
  tj3_handle *h = handle;
  if (!h || !jpegBuf || !jpegSize) return -1;
  if (h->params[P_QUALITY] < 1 || h->params[P_SUBSAMP] < 0) { strcpy(h->error, "tj3Compress8(): quality and subsampling must be set"); return -1; }
  h->error[0] = 0;
  /* 2.x has no optimised-Huffman switch outside progressive mode; TJPARAM_OPTIMIZE is kept but
     only changes the size, never the picture. */
  int flags = h->params[P_NOREALLOC] ? TJFLAG_NOREALLOC : 0;
  unsigned long size = (unsigned long)*jpegSize;
  int rc = tjCompress2(h->inner, srcBuf, width, pitch, height, pixelFormat, jpegBuf, &size,
                       h->params[P_SUBSAMP], h->params[P_QUALITY], flags);
  *jpegSize = (size_t)size;
  return rc;
}

int tj3DecompressHeader(void *handle, const unsigned char *jpegBuf, size_t jpegSize)
{
  tj3_handle *h = handle;
  if (!h) return -1;
  int w = 0, ht = 0, subsamp = 0, colorspace = 0;
  h->error[0] = 0;
  if (tjDecompressHeader3(h->inner, jpegBuf, (unsigned long)jpegSize, &w, &ht, &subsamp, &colorspace) != 0) return -1;
  h->params[P_JPEGWIDTH] = w;
  h->params[P_JPEGHEIGHT] = ht;
  h->params[P_SUBSAMP] = subsamp;
  return 0;
}

int tj3Decompress8(void *handle, const unsigned char *jpegBuf, size_t jpegSize, unsigned char *dstBuf, int pitch,
                   int pixelFormat)
{
  tj3_handle *h = handle;
  if (!h) return -1;
  h->error[0] = 0;
  return tjDecompress2(h->inner, jpegBuf, (unsigned long)jpegSize, dstBuf, h->params[P_JPEGWIDTH], pitch,
                       h->params[P_JPEGHEIGHT], pixelFormat, 0);
}
