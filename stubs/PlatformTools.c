/*
 * Stand-in for a platform tools module (such as Win32\WindowsTools.dll) from a console SDK that
 * can't be had here. It reports the targets named, comma-separated, in the environment variable
 * PLATFORM_TOOLS_TARGETS, the first one the default.
 */
#include <stdlib.h>
#include <string.h>

#define MAX_TARGETS 64

typedef struct FConsoleSupport
{
	int			(*GetNumTargets)( void );
	const char*	(*GetTargetName)( int TargetIndex );
	int			(*GetDefaultTarget)( void );
} FConsoleSupport;

static char		TargetList[4096];
static char*	TargetNames[MAX_TARGETS];

/* Reads the setting again on each call, so a run may change it between enumerations. */
static int GetNumTargets( void )
{
	const char* Setting = getenv( "PLATFORM_TOOLS_TARGETS" );
	int NumTargets = 0;

	strncpy( TargetList, Setting ? Setting : "", sizeof(TargetList) - 1 );
	for( char* Name = strtok( TargetList, "," ); Name && NumTargets < MAX_TARGETS; Name = strtok( NULL, "," ) )
	{
		TargetNames[NumTargets++] = Name;
	}
	return NumTargets;
}

static const char* GetTargetName( int TargetIndex )
{
	return TargetNames[TargetIndex];
}

static int GetDefaultTarget( void )
{
	return 0;
}

static FConsoleSupport ConsoleSupport = { GetNumTargets, GetTargetName, GetDefaultTarget };

FConsoleSupport* GetConsoleSupport( void )
{
	return &ConsoleSupport;
}
