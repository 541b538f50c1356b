/*
 * Stand-in for gdi32.dll's AddFontResource on Linux: the font file becomes one of this
 * process's application fonts in fontconfig, where libgdiplus finds its family by name.
 * Returns 1 when the file's font was added, 0 on failure (AddFontResource returns the
 * number of fonts added).
 */
#include <fontconfig/fontconfig.h>

int AddFontResource(const char *file)
{
	if (!FcInit())
		return 0;
	return FcConfigAppFontAddFile(FcConfigGetCurrent(), (const FcChar8 *)file) ? 1 : 0;
}
