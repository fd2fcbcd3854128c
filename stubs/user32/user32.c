/*
 * Stand-in for the three calls of Windows' User32.dll that the statements use, for machines with
 * no Windows desktop. It is not a desktop: SetCursorPos and GetCursorPos keep one cursor position
 * in memory (0,0 at start), and GetKeyState answers from the environment variable USER32_KEYS, a
 * comma list of code=state pairs (128: held, 1: toggled, 129: both); a code not listed answers 0.
 */
#include <stdlib.h>

struct point { int x, y; };

static struct point cursor;

int SetCursorPos(int x, int y)
{
	cursor.x = x;
	cursor.y = y;
	return 1;
}

int GetCursorPos(struct point *p)
{
	*p = cursor;
	return 1;
}

unsigned char GetKeyState(unsigned char code)
{
	const char *keys = getenv("USER32_KEYS");
	char *end;
	while (keys && *keys)
	{
		long key = strtol(keys, &end, 10);
		long state = *end == '=' ? strtol(end + 1, &end, 10) : 0;
		if (key == code)
			return (unsigned char)state;
		keys = *end == ',' ? end + 1 : NULL;
	}
	return 0;
}
