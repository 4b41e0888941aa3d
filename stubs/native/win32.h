/*
 * Stands in for the Windows system DLLs under Mono: the shared declarations of the stand-in
 * library (the few libgdiplus flat-API calls it makes, and the X display it asks).
 */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <X11/Xlib.h>

typedef int GpStatus;
typedef void GpGraphics;
typedef void GpImage;

#define PIXEL_FORMAT_32BPP_PARGB 0xE200B
#define UNIT_PIXEL 2
#define MATRIX_ORDER_PREPEND 0

GpStatus GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, GpImage **bitmap);
GpStatus GdipGetImageGraphicsContext(GpImage *image, GpGraphics **graphics);
GpStatus GdipDeleteGraphics(GpGraphics *graphics);
GpStatus GdipDisposeImage(GpImage *image);
GpStatus GdipGetImageWidth(GpImage *image, unsigned *width);
GpStatus GdipGetImageHeight(GpImage *image, unsigned *height);
GpStatus GdipSetCompositingMode(GpGraphics *graphics, int mode);
GpStatus GdipSetInterpolationMode(GpGraphics *graphics, int mode);
GpStatus GdipGetDC(GpGraphics *graphics, void **hdc);
GpStatus GdipReleaseDC(GpGraphics *graphics, void *hdc);
GpStatus GdipGetDpiX(GpGraphics *graphics, float *dpi);
GpStatus GdipSaveGraphics(GpGraphics *graphics, unsigned *state);
GpStatus GdipRestoreGraphics(GpGraphics *graphics, unsigned state);
GpStatus GdipScaleWorldTransform(GpGraphics *graphics, float sx, float sy, int order);
GpStatus GdipBitmapSetPixel(GpImage *bitmap, int x, int y, unsigned argb);
GpStatus GdipDrawImageRectRectI(GpGraphics *graphics, GpImage *image, int dx, int dy, int dw, int dh,
	int sx, int sy, int sw, int sh, int unit, void *attributes, void *callback, void *data);

/* The library's own connection to the X server, locked while in use. */
__attribute__((visibility("hidden"))) Display *win32_display_lock(void);
__attribute__((visibility("hidden"))) void win32_display_unlock(void);

#endif
