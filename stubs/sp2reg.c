/* Stand-in for the native screen library sp2reg64, which can't be had here. It draws nothing:
   it keeps which panels are open and prints one line a call. A parameter block is a 2-byte
   return code, the 2-byte lengths (the first counts the bytes of all of them), the numeric area,
   the character area, then the rest. */
#include <stdio.h>
#include <string.h>

static char panels[50][8];
static int npanels;

/* The nth length of the block, from 1. */
static short len(const char *parm, int n)
{
	short v;
	memcpy(&v, parm + 2 * n, 2);
	return v;
}

static int panel_open(const char *name)
{
	int i;
	for (i = 0; i < npanels; i++)
		if (memcmp(panels[i], name, 8) == 0) return 1;
	return 0;
}

int SP2(short *func, void *parm)
{
	char *p = parm;
	char *chars = p + 2 + len(p, 1) + len(p, 2);
	short ret = 0;
	int i, cnt;

	printf("  [sp2reg64] func %d", *func);
	if (*func == 19)
	{
		printf(": panel %.8s open", chars);
		if (!panel_open(chars) && npanels < 50) memcpy(panels[npanels++], chars, 8);
	}
	else if (*func == 6)
	{
		ret = !panel_open(chars);
		printf(": panel %.8s %s", chars, ret ? "unknown" : "open");
	}
	else if ((*func == 11 || *func == 12 || *func == 71) && npanels > 0)
		printf(": panel %.8s closed", panels[--npanels]);
	else if (*func == 16)
		npanels = 0;
	else if (*func == 57)
	{
		/* The pointer area follows the character area: one native pointer for each 4 bytes. */
		cnt = len(p, 4) / 4;
		if (cnt > 3) cnt = 3;
		for (i = 0; i < cnt; i++)
		{
			char *text;
			memcpy(&text, chars + len(p, 3) + i * sizeof(void *), sizeof(void *));
			if (text) printf(" \"%.*s\"", len(p, 5 + i), text);
		}
	}
	memcpy(p, &ret, 2);
	printf("\n");
	fflush(stdout);
	return ret;
}
