/*
 * Stands in for the Windows system DLLs under Mono: shell32's file information and system image
 * lists, comctl32's image-list calls and user32's DestroyIcon. The lists hold blank icons; an icon
 * handle is a transparent libgdiplus bitmap, which is what Mono's Icon.FromHandle takes.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include "win32.h"

#define PIXEL_FORMAT_32BPP_ARGB 0x26200A
#define SHGFI_SMALLICON 0x1
#define SHGFI_USEFILEATTRIBUTES 0x10
#define SHGFI_ICON 0x100
#define SHGFI_DISPLAYNAME 0x200
#define SHGFI_TYPENAME 0x400
#define SHGFI_SYSICONINDEX 0x4000
#define E_INVALIDARG ((int)0x80070057)

struct image_list {
	int cx, cy;
};

/* Large, small, extra large, system small and jumbo, as SHGetImageList numbers them. */
static struct image_list lists[] = { {32, 32}, {16, 16}, {48, 48}, {16, 16}, {256, 256} };

typedef struct {
	void *icon;
	int index;
	int attributes;
	char display_name[260];
	char type_name[80];
} SHFILEINFO;

static void *blank_icon(const struct image_list *list)
{
	GpImage *bitmap = NULL;
	GdipCreateBitmapFromScan0(list->cx, list->cy, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &bitmap);
	return bitmap;
}

void *SHGetFileInfo(const char *path, int attributes, SHFILEINFO *info, unsigned size, unsigned flags)
{
	struct image_list *list = &lists[flags & SHGFI_SMALLICON ? 1 : 0];
	const char *name = strrchr(path, '/'), *extension;
	struct stat st;
	int i;
	if (!(flags & SHGFI_USEFILEATTRIBUTES) && stat(path, &st) != 0)
		return NULL;
	name = name ? name + 1 : path;
	info->index = 0;
	if (flags & SHGFI_ICON)
		info->icon = blank_icon(list);
	if (flags & SHGFI_DISPLAYNAME)
		snprintf(info->display_name, sizeof info->display_name, "%s", name);
	if (flags & SHGFI_TYPENAME) {
		extension = strrchr(name, '.');
		if (extension && extension[1]) {
			snprintf(info->type_name, sizeof info->type_name, "%s File", extension + 1);
			for (i = 0; info->type_name[i] != ' '; i++)
				if (info->type_name[i] >= 'a' && info->type_name[i] <= 'z')
					info->type_name[i] -= 'a' - 'A';
		} else {
			snprintf(info->type_name, sizeof info->type_name, "File");
		}
	}
	return flags & SHGFI_SYSICONINDEX ? (void *)list : (void *)1;
}

int SHGetImageList(int which, void *riid, void **list)
{
	if (which < 0 || which >= (int)(sizeof lists / sizeof lists[0]))
		return E_INVALIDARG;
	*list = &lists[which];
	return 0;
}
/* Mono looks the ordinal entry point up by its name. */
__asm__(".globl \"#727\"\n\t.set \"#727\", SHGetImageList\n\t.type \"#727\", @function");

int ImageList_GetIconSize(struct image_list *list, int *cx, int *cy)
{
	if (!list)
		return 0;
	*cx = list->cx;
	*cy = list->cy;
	return 1;
}

void *ImageList_GetIcon(struct image_list *list, int index, int flags)
{
	return list ? blank_icon(list) : NULL;
}

/* The icons are blank, so drawing one leaves the target as it is. */
int ImageList_Draw(struct image_list *list, int index, void *hdc, int x, int y, int style)
{
	return list != NULL;
}

int ImageList_DrawIndirect(void *params)
{
	return params && *(void **)((char *)params + sizeof(void *)) != NULL;
}

int DestroyIcon(void *icon)
{
	return icon && GdipDisposeImage(icon) == 0;
}
