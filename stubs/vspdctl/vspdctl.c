/* Stand-in for the virtual serial port driver's control library (vspdctl.dll): the driver is a
 * Windows kernel device this machine lacks. Only the calls that VSPDHelper makes and Mono can
 * marshal are here: DeletePair, DeleteAll, SetStrictBaudrate, SetBreak and SetWiring.
 * The driver's port pairs are the text file named by the environment variable VSPD_PAIRS_FILE,
 * one pair a line ("COM1 COM2"); no variable or no file means no pairs. A setting for a port that
 * a pair holds is applied by writing one line to standard output.
 * Built as a Linux shared library named vspdctl.dll beside every project that uses CommonHelper. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_PAIRS 256
#define NAME_SIZE 64

static char pairs[MAX_PAIRS][2][NAME_SIZE];

static int read_pairs(void)
{
    const char *path = getenv("VSPD_PAIRS_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[2 * NAME_SIZE + 8];
    int count = 0;
    if (!file) return 0;
    while (count < MAX_PAIRS && fgets(line, sizeof line, file))
        if (sscanf(line, "%63s %63s", pairs[count][0], pairs[count][1]) == 2) count++;
    fclose(file);
    return count;
}

/* The index of the pair that holds port, or -1. */
static int find_pair(const char *port, int count)
{
    for (int i = 0; i < count; i++)
        if (!strcasecmp(pairs[i][0], port) || !strcasecmp(pairs[i][1], port)) return i;
    return -1;
}

static int holds(const char *port)
{
    return find_pair(port, read_pairs()) >= 0;
}

int DeletePair(char *port)
{
    int count = read_pairs();
    int found = find_pair(port, count);
    FILE *file;
    if (found < 0 || !(file = fopen(getenv("VSPD_PAIRS_FILE"), "w"))) return 0;
    for (int i = 0; i < count; i++)
        if (i != found) fprintf(file, "%s %s\n", pairs[i][0], pairs[i][1]);
    fclose(file);
    return 1;
}

int DeleteAll(void)
{
    const char *path = getenv("VSPD_PAIRS_FILE");
    if (path) truncate(path, 0);
    return 1;
}

int SetStrictBaudrate(char *port, int on)
{
    if (!holds(port)) return 0;
    printf("vspdctl SetStrictBaudrate %s %d\n", port, on != 0);
    fflush(stdout);
    return 1;
}

int SetBreak(char *port, int on)
{
    if (!holds(port)) return 0;
    printf("vspdctl SetBreak %s %d\n", port, on != 0);
    fflush(stdout);
    return 1;
}

/* block holds Wiring's four 4-byte ints in field order: DTR, RTS, OUT1, OUT2. */
int SetWiring(char *port, void *block, int size)
{
    const int *signal = block;
    if (!holds(port)) return 0;
    printf("vspdctl SetWiring %s DTR=%d RTS=%d OUT1=%d OUT2=%d\n", port, signal[0], signal[1], signal[2], signal[3]);
    fflush(stdout);
    return 1;
}
