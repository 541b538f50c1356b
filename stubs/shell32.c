/*
 * Stand-in for shell32.dll's ShellExecute on Linux. Explorer is a host program that is
 * not rebuilt here: this plain stand-in says what it was asked to do, on standard output,
 * or in the file named by OCR_STUB_LOG when that is set, and answers as a started program.
 */
#include <stdio.h>
#include <stdlib.h>

int ShellExecute(int hwnd, const char *operation, const char *file, const char *parameters,
	const char *directory, int show)
{
	const char *log = getenv("OCR_STUB_LOG");
	FILE *out = log ? fopen(log, "a") : stdout;
	(void)hwnd;
	(void)directory;
	if (!out)
		return 2;	/* SE_ERR_FNF */
	fprintf(out, "ShellExecute %s \"%s\" %s show=%d\n", operation ? operation : "open",
		file ? file : "", parameters ? parameters : "", show);
	if (out != stdout)
		fclose(out);
	else
		fflush(out);
	return 42;	/* above 32: success */
}
