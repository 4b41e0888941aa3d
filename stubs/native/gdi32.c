/*
 * Stands in for the Windows system DLLs under Mono: the gdi32 calls. A device context is a
 * libgdiplus Graphics over a screen-sized 32-bit bitmap, so System.Drawing's Graphics.FromHdc
 * accepts it; a bitmap handle is the GpBitmap that Bitmap.GetHbitmap gives.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include "win32.h"

#define SRCCOPY 0x00CC0020
#define COMPOSITING_SOURCE_COPY 1
#define INTERPOLATION_NEAREST 5

typedef int (*blit_fn)(void *, int, int, int, int, void *, int, int, unsigned);

struct dc {
	GpGraphics *graphics;
	GpImage *bitmap;
	void *selected;
	struct dc *next;
};

struct object {
	GpImage *bitmap;
	struct object *next;
};

/* Stands for the bitmap a new memory DC starts with; deleting it does nothing. */
static char stock_bitmap;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static struct dc *dcs;
static struct object *objects;

static struct dc *find_dc(void *hdc)
{
	struct dc *dc;
	pthread_mutex_lock(&mutex);
	for (dc = dcs; dc && dc->graphics != hdc; dc = dc->next)
		;
	pthread_mutex_unlock(&mutex);
	return dc;
}

static void add_object(GpImage *bitmap)
{
	struct object *o;
	pthread_mutex_lock(&mutex);
	for (o = objects; o && o->bitmap != bitmap; o = o->next)
		;
	if (!o) {
		o = malloc(sizeof *o);
		o->bitmap = bitmap;
		o->next = objects;
		objects = o;
	}
	pthread_mutex_unlock(&mutex);
}

static GpGraphics *new_surface(int width, int height, GpImage **bitmap)
{
	GpGraphics *graphics = NULL;
	if (GdipCreateBitmapFromScan0(width, height, 0, PIXEL_FORMAT_32BPP_PARGB, NULL, bitmap) != 0)
		return NULL;
	GdipGetImageGraphicsContext(*bitmap, &graphics);
	GdipSetCompositingMode(graphics, COMPOSITING_SOURCE_COPY);
	GdipSetInterpolationMode(graphics, INTERPOLATION_NEAREST);
	return graphics;
}

/* libgdiplus's own BitBlt copies between any two Graphics, the window's included. */
static int gdiplus_blit(void *dst, int x, int y, int w, int h, void *src, int sx, int sy)
{
	static blit_fn blit;
	if (!blit)
		blit = (blit_fn)dlsym(dlopen("libgdiplus.so.0", RTLD_LAZY), "BitBlt");
	return blit(dst, x, y, w, h, src, sx, sy, SRCCOPY);
}

void *CreateCompatibleDC(void *hdc)
{
	struct dc *dc = calloc(1, sizeof *dc);
	Display *d = win32_display_lock();
	int width = d ? DisplayWidth(d, DefaultScreen(d)) : 1024;
	int height = d ? DisplayHeight(d, DefaultScreen(d)) : 768;
	win32_display_unlock();
	dc->graphics = new_surface(width, height, &dc->bitmap);
	if (!dc->graphics) {
		free(dc);
		return NULL;
	}
	dc->selected = &stock_bitmap;
	pthread_mutex_lock(&mutex);
	dc->next = dcs;
	dcs = dc;
	pthread_mutex_unlock(&mutex);
	return dc->graphics;
}

int DeleteDC(void *hdc)
{
	struct dc **p, *dc = NULL;
	pthread_mutex_lock(&mutex);
	for (p = &dcs; *p; p = &(*p)->next)
		if ((*p)->graphics == hdc) {
			dc = *p;
			*p = dc->next;
			break;
		}
	pthread_mutex_unlock(&mutex);
	if (!dc)
		return 0;
	GdipDeleteGraphics(dc->graphics);
	GdipDisposeImage(dc->bitmap);
	free(dc);
	return 1;
}

void *CreateCompatibleBitmap(void *hdc, int width, int height)
{
	GpImage *bitmap = NULL;
	if (GdipCreateBitmapFromScan0(width, height, 0, PIXEL_FORMAT_32BPP_PARGB, NULL, &bitmap) != 0)
		return NULL;
	add_object(bitmap);
	return bitmap;
}

/* Selecting a bitmap copies it into the DC's own bitmap at the origin. */
void *SelectObject(void *hdc, void *object)
{
	struct dc *dc = find_dc(hdc);
	void *previous;
	unsigned width, height;
	if (!dc || !object)
		return NULL;
	if (object != &stock_bitmap) {
		GdipGetImageWidth(object, &width);
		GdipGetImageHeight(object, &height);
		GdipDrawImageRectRectI(dc->graphics, object, 0, 0, width, height, 0, 0, width, height,
			UNIT_PIXEL, NULL, NULL, NULL);
		add_object(object);
	}
	previous = dc->selected;
	dc->selected = object;
	return previous;
}

int DeleteObject(void *object)
{
	struct object **p, *o = NULL;
	pthread_mutex_lock(&mutex);
	for (p = &objects; *p; p = &(*p)->next)
		if ((*p)->bitmap == object) {
			o = *p;
			*p = o->next;
			break;
		}
	pthread_mutex_unlock(&mutex);
	if (o) {
		GdipDisposeImage(o->bitmap);
		free(o);
	}
	return object != NULL;
}

int SetPixel(void *hdc, int x, int y, int color)
{
	struct dc *dc = find_dc(hdc);
	unsigned argb = 0xFF000000u | (color & 0xFF) << 16 | (color & 0xFF00) | (color >> 16 & 0xFF);
	if (!dc || GdipBitmapSetPixel(dc->bitmap, x, y, argb) != 0)
		return -1;
	return color & 0xFFFFFF;
}

/* Copies a source area that may overlap its target through a temporary bitmap. */
int BitBlt(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, unsigned rop)
{
	GpImage *bitmap;
	GpGraphics *temp;
	int ok;
	if (!dst || !src || rop != SRCCOPY)
		return 0;
	if (w <= 0 || h <= 0)
		return 1;
	if (src != dst)
		return gdiplus_blit(dst, x, y, w, h, src, sx, sy);
	temp = new_surface(w, h, &bitmap);
	if (!temp)
		return 0;
	ok = gdiplus_blit(temp, 0, 0, w, h, src, sx, sy) && gdiplus_blit(dst, x, y, w, h, temp, 0, 0);
	GdipDeleteGraphics(temp);
	GdipDisposeImage(bitmap);
	return ok;
}

/*
 * Graphics.GetHdc hands out the Graphics itself as the DC and marks it busy, so the copy is drawn
 * on it while the DC is released. A device unit is a dot at the Graphics' resolution; libgdiplus
 * draws images in cairo units, which are pixels on the screen but points on a printer page, the
 * one Graphics whose resolution differs from the screen's.
 */
static int draw_device(GpGraphics *dst, int x, int y, int w, int h, GpGraphics *screen, GpImage *bitmap)
{
	float dpi = 0, screen_dpi = 0;
	int busy = GdipReleaseDC(dst, dst) == 0, ok;
	unsigned state;
	void *hdc;
	GdipGetDpiX(dst, &dpi);
	GdipGetDpiX(screen, &screen_dpi);
	GdipSaveGraphics(dst, &state);
	if (dpi != screen_dpi)
		GdipScaleWorldTransform(dst, 72 / dpi, 72 / dpi, MATRIX_ORDER_PREPEND);
	ok = GdipDrawImageRectRectI(dst, bitmap, x, y, w, h, 0, 0, w, h, UNIT_PIXEL, NULL, NULL, NULL) == 0;
	GdipRestoreGraphics(dst, state);
	if (busy)
		GdipGetDC(dst, &hdc);
	return ok;
}

int StretchBlt(void *dst, int x, int y, int w, int h, void *src, int sx, int sy, int sw, int sh, unsigned rop)
{
	GpImage *from, *to;
	GpGraphics *source, *scaled;
	int ok = 0;
	if (!dst || !src || rop != SRCCOPY || w <= 0 || h <= 0 || sw <= 0 || sh <= 0)
		return 0;
	if (w == sw && h == sh)
		return BitBlt(dst, x, y, w, h, src, sx, sy, rop);
	source = new_surface(sw, sh, &from);
	scaled = source ? new_surface(w, h, &to) : NULL;
	if (scaled) {
		ok = gdiplus_blit(source, 0, 0, sw, sh, src, sx, sy) &&
			GdipDrawImageRectRectI(scaled, from, 0, 0, w, h, 0, 0, sw, sh, UNIT_PIXEL, NULL, NULL, NULL) == 0 &&
			draw_device(dst, x, y, w, h, scaled, to);
		GdipDeleteGraphics(scaled);
		GdipDisposeImage(to);
	}
	if (source) {
		GdipDeleteGraphics(source);
		GdipDisposeImage(from);
	}
	return ok;
}
