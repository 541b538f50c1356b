/*
 * Stand-in for gdi32.dll's AddFontResource on Linux: the font file becomes one of this
 * process's application fonts in fontconfig, where libgdiplus finds its family by name.
 * Returns 1 when the file's font was added, 0 on failure (AddFontResource returns the
 * number of fonts added).
 * libgdiplus keeps the fontconfig match of each family name it was asked for, and each pango
 * font map keeps the font list it first read, so a name asked for before the file was added
 * would keep its stand-in family. This library is also loaded with LD_PRELOAD (see env.sh) to
 * note those matches and font maps, and AddFontResource matches the names again and has the
 * font maps read the fonts again, as Windows fonts are usable at once.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <fontconfig/fontconfig.h>

#define MAX_KEPT 256

void *pango_cairo_font_map_new_for_font_type(int fonttype);
void pango_fc_font_map_config_changed(void *fontmap);

static struct { FcPattern *asked, *found; } matches[MAX_KEPT];
static int match_count;
static void *font_maps[MAX_KEPT];
static int font_map_count;

static int called_from_gdiplus(void *address)
{
	Dl_info caller;
	return dladdr(address, &caller) && caller.dli_fname && strstr(caller.dli_fname, "libgdiplus");
}

FcPattern *FcFontMatch(FcConfig *config, FcPattern *pattern, FcResult *result)
{
	static FcPattern *(*next)(FcConfig *, FcPattern *, FcResult *);
	FcPattern *found;

	if (!next)
		next = (FcPattern *(*)(FcConfig *, FcPattern *, FcResult *))dlsym(RTLD_NEXT, "FcFontMatch");
	found = next(config, pattern, result);
	if (found && *result == FcResultMatch && match_count < MAX_KEPT && called_from_gdiplus(__builtin_return_address(0)))
	{
		FcPatternReference(found);
		matches[match_count].asked = FcPatternDuplicate(pattern);
		matches[match_count++].found = found;
	}
	return found;
}

void *pango_cairo_font_map_new_for_font_type(int fonttype)
{
	static void *(*next)(int);
	void *font_map;

	if (!next)
		next = (void *(*)(int))dlsym(RTLD_NEXT, "pango_cairo_font_map_new_for_font_type");
	font_map = next(fonttype);
	if (font_map && font_map_count < MAX_KEPT && called_from_gdiplus(__builtin_return_address(0)))
		font_maps[font_map_count++] = font_map;
	return font_map;
}

static const char *family_of(FcPattern *pattern)
{
	FcChar8 *family = NULL;
	FcPatternGetString(pattern, FC_FAMILY, 0, &family);
	return family ? (const char *)family : "";
}

/* Gives the kept match the values of the new one, in place, where libgdiplus holds it. */
static void rematch(FcPattern *asked, FcPattern *found)
{
	FcPatternIter it;
	FcValue value;
	FcResult result;
	const char *objects[128];
	int count = 0, i, values;
	FcPattern *now = FcFontMatch(NULL, asked, &result);

	if (now && strcmp(family_of(now), family_of(found)) != 0)
	{
		FcPatternIterStart(found, &it);
		if (FcPatternIterIsValid(found, &it))
			do
				objects[count++] = FcPatternIterGetObject(found, &it);
			while (count < 128 && FcPatternIterNext(found, &it));
		for (i = 0; i < count; i++)
			FcPatternDel(found, objects[i]);
		FcPatternIterStart(now, &it);
		if (FcPatternIterIsValid(now, &it))
			do
				for (i = 0, values = FcPatternIterValueCount(now, &it); i < values; i++)
					if (FcPatternIterGetValue(now, &it, i, &value, NULL) == FcResultMatch)
						FcPatternAdd(found, FcPatternIterGetObject(now, &it), value, FcTrue);
			while (FcPatternIterNext(now, &it));
	}
	if (now)
		FcPatternDestroy(now);
}

int AddFontResource(const char *file)
{
	int i;

	if (!FcInit() || !FcConfigAppFontAddFile(FcConfigGetCurrent(), (const FcChar8 *)file))
		return 0;
	for (i = 0; i < match_count; i++)
		rematch(matches[i].asked, matches[i].found);
	for (i = 0; i < font_map_count; i++)
		pango_fc_font_map_config_changed(font_maps[i]);
	return 1;
}
