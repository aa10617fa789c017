/*
 * Stand-in for kernel32's LoadLibrary and GetProcAddress, for Mono on Linux: LoadLibrary opens a
 * module with dlopen after turning '\' into '/', GetProcAddress finds a symbol with dlsym.
 * Built as libkernel32.so next to ConsoleInterface.dll.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void* LoadLibrary( const char* FileName )
{
	char* Path = strdup( FileName );
	for( char* Char = Path; *Char; Char++ )
	{
		if( *Char == '\\' )
		{
			*Char = '/';
		}
	}

	void* Module = dlopen( Path, RTLD_NOW );
	free( Path );
	return Module;
}

void* GetProcAddress( void* Module, const char* ProcName )
{
	return dlsym( Module, ProcName );
}
