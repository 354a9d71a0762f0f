/* Stand-in for Windows' kernel32, which Linux lacks: only SetComputerNameExW, the one call the
   library makes. Like the real call it checks the name and keeps it as the host name the machine
   takes at its next start; here that pending name is written to the file named by the environment
   variable PENDING_HOSTNAME_FILE. It never touches this machine's host name. */
#include <stdio.h>
#include <stdlib.h>

/* Returns 1 where name (UTF-16) is a valid DNS host name label: 1 to 63 letters, digits and
   hyphens, neither first nor last a hyphen. */
static int valid_host_name( const unsigned short *name )
{
	int length = 0;

	for ( ; name[length] != 0; length++ )
	{
		unsigned short c = name[length];
		if ( length == 63 || !( ( c >= 'a' && c <= 'z' ) || ( c >= 'A' && c <= 'Z' ) || ( c >= '0' && c <= '9' ) || c == '-' ) )
			return 0;
	}
	return length > 0 && name[0] != '-' && name[length - 1] != '-';
}

/* Returns the Win32 BOOL: nonzero on success, 0 where the name is refused or can't be kept. */
int SetComputerNameExW( int nameType, const unsigned short *name )
{
	const char *pendingFile = getenv( "PENDING_HOSTNAME_FILE" );
	FILE *file;
	int i;

	(void)nameType;
	if ( name == NULL || pendingFile == NULL || !valid_host_name( name ) )
		return 0;

	file = fopen( pendingFile, "w" );
	if ( file == NULL )
		return 0;
	/* A valid name is plain ASCII, so each UTF-16 unit is one byte. */
	for ( i = 0; name[i] != 0; i++ )
		fputc( name[i], file );
	return fclose( file ) == 0;
}
