/* Stand-in for the three loader calls of Windows' kernel32 that the extension's BuildManager
 * makes (LoadLibrary, GetProcAddress, FreeLibrary), over the dynamic loader. Mono sends the
 * extension's "kernel32.dll" imports here through SyleTia.dll.config, in the host stand-in and
 * the tests only. */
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
