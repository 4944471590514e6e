/* Stand-in for the maker's native licence library dda.dll: IsKeyValid always refuses.
 * GetHardwareId writes an id derived from this machine's machine id, or its host name. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int IsKeyValid(const void *username, const void *productKey)
{
    (void)username;
    (void)productKey;
    return 0;
}

void GetHardwareId(char *hardwareId)
{
    char source[256] = "";
    FILE *file = fopen("/etc/machine-id", "r");
    if (file == NULL || fgets(source, sizeof source, file) == NULL)
        gethostname(source, sizeof source - 1);
    if (file != NULL)
        fclose(file);

    /* FNV-1a over the source, written as 16 hex digits in groups of four. */
    unsigned long long hash = 14695981039346656037ULL;
    for (const char *c = source; *c != '\0' && *c != '\n'; c++)
        hash = (hash ^ (unsigned char)*c) * 1099511628211ULL;
    sprintf(hardwareId, "%04llX-%04llX-%04llX-%04llX",
            (hash >> 48) & 0xFFFF, (hash >> 32) & 0xFFFF, (hash >> 16) & 0xFFFF, hash & 0xFFFF);
}
