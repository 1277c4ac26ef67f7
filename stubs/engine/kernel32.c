/* Stand-in for the calls to Windows' kernel32 that run here: the three loader calls of the
 * extension's BuildManager (LoadLibrary, GetProcAddress, FreeLibrary), over the dynamic loader,
 * and the environment block that MSBuild's .NET Framework assembly reads. Mono sends their
 * "kernel32.dll" imports here through SyleTia.dll.config and Microsoft.Build.dll.config, in the
 * host stand-in and the tests only. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

/* A Windows path's backslashes become slashes. */
void *LoadLibrary(const char *path)
{
	char *unixPath = strdup(path);
	for (char *c = unixPath; *c; c++)
		if (*c == '\\')
			*c = '/';
	void *module = dlopen(unixPath, RTLD_NOW | RTLD_LOCAL);
	free(unixPath);
	return module;
}

void *GetProcAddress(void *module, const char *name)
{
	return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
	return module && dlclose(module) == 0;
}

/* The environment block as Windows gives it to MSBuild: UTF-16 "name=value" strings, each ended
 * by a zero, the block by another zero. The names and values here are ASCII or UTF-8; bytes
 * past ASCII are carried as they are. */
extern char **environ;

unsigned short *GetEnvironmentStrings(void)
{
	size_t length = 1;
	for (char **variable = environ; *variable; variable++)
		length += strlen(*variable) + 1;
	unsigned short *block = malloc(length * sizeof *block), *out = block;
	for (char **variable = environ; *variable; variable++) {
		for (const unsigned char *c = (const unsigned char *)*variable; *c; c++)
			*out++ = *c;
		*out++ = 0;
	}
	*out = 0;
	return block;
}

int FreeEnvironmentStrings(unsigned short *block)
{
	free(block);
	return 1;
}
