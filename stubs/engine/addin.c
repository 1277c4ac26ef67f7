/* Plain stand-in for the build engine's native Visual Studio add-in (BuildAddInVC17.dll). The
 * engine is a server that runs builds on other machines; it is not rebuilt here. This library
 * exports the functions that the extension's BuildManager binds, keeps the callbacks it is given
 * and a build state of its own: a build command or StartMimBuild starts a build, StopBuild ends it
 * and reports it complete. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The extension's own command ids (MenuCommands). */
enum {
	cmdBuildSolution = 8192, cmdRebuildSolution = 8193, cmdCleanSolution = 8194,
	cmdDebugProject = 8208, cmdBuildProject = 8209, cmdRebuildProject = 8210, cmdCleanProject = 8211,
	cmdStopBuild = 8256,
	cmdCtxBuildProject = 8336, cmdCtxRebuildProject = 8337, cmdCtxCleanProject = 8338
};

typedef void (*StdProc)(void);
typedef void (*ShowTaskOutputCallback)(int taskId, int *cancelProcessing);

static StdProc buildCompleteCallback;
static ShowTaskOutputCallback showTaskOutputCallback;
static StdProc clearOutputCallback;
static void *vsSolution;
static int initialized;
static int building;
static int mimBuild;
static int buildCount;

static int IsBuildCommand(int cmdId)
{
	switch (cmdId) {
	case cmdBuildSolution: case cmdRebuildSolution: case cmdCleanSolution:
	case cmdDebugProject: case cmdBuildProject: case cmdRebuildProject: case cmdCleanProject:
	case cmdCtxBuildProject: case cmdCtxRebuildProject: case cmdCtxCleanProject:
		return 1;
	default:
		return 0;
	}
}

/* The marshaller frees out strings with CoTaskMemFree, which is free() under Mono. */
static char *OutString(const char *text)
{
	return strcpy(malloc(strlen(text) + 1), text);
}

int Init(void *dte, void *uiShell, void *outputWindow)
{
	initialized = dte != NULL;
	return initialized;
}

int SetFolders(const char *installDir, const char *vcProductDir, const char *vsProductDir, const char *version)
{
	return initialized;
}

int BindCallbacks(StdProc buildComplete, ShowTaskOutputCallback showTaskOutput, StdProc clearOutput)
{
	buildCompleteCallback = buildComplete;
	showTaskOutputCallback = showTaskOutput;
	clearOutputCallback = clearOutput;
	return initialized;
}

void SetVsSolution(void *solution)
{
	vsSolution = solution;
}

int IsBuilding(void)
{
	return building;
}

void StopBuild(void)
{
	if (!building)
		return;
	building = mimBuild = 0;
	if (buildCompleteCallback)
		buildCompleteCallback();
}

int ExecCommand(int cmdId)
{
	if (cmdId == cmdStopBuild) {
		StopBuild();
		return 1;
	}
	if (!IsBuildCommand(cmdId) || building)
		return 0;
	building = 1;
	buildCount++;
	return 1;
}

int DoQueryStatus(int cmdId)
{
	if (cmdId == cmdStopBuild)
		return building;
	return !(IsBuildCommand(cmdId) && building);
}

int StartMimBuild(unsigned int buildFlags, const char *caption, const char *buildCommandLine, int codepage,
	char **buildId, char **exceptionMessage)
{
	char id[32];
	*buildId = NULL;
	*exceptionMessage = NULL;
	if (building) {
		*exceptionMessage = OutString("A build is already running.");
		return 0;
	}
	building = mimBuild = 1;
	snprintf(id, sizeof id, "build-%d", ++buildCount);
	*buildId = OutString(id);
	return 1;
}

/* Whether a build runs, and in isPredicted whether the IDE's own build started it. */
int StopPredictedBuild(int *isPredicted)
{
	*isPredicted = mimBuild;
	return building;
}

void ResetIdeMonitor(void)
{
}

int UnInit(void)
{
	initialized = 0;
	buildCompleteCallback = clearOutputCallback = NULL;
	showTaskOutputCallback = NULL;
	return 1;
}
