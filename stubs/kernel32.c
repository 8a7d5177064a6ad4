/* Stand-in for Windows' kernel32, which Mono cannot load here: only GetPrivateProfileString,
   which BaseClass calls to read SysSet.ini and SysPro.ini. Built with gcc into libkernel32.so. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char line[1024], *name, *eq;
    const char *value = def ? def : "";
    int in_section = 0;
    FILE *f = fopen(file, "r");
    while (f && fgets(line, sizeof line, f)) {
        name = trim(line);
        if (*name == '[') {
            eq = strchr(name, ']');
            if (eq) *eq = '\0';
            in_section = strcasecmp(trim(name + 1), section) == 0;
        } else if (in_section && (eq = strchr(name, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(name), key) == 0) {
                value = trim(eq + 1);
                break;
            }
        }
    }
    strncpy(ret, value, size - 1);
    ret[size - 1] = '\0';
    if (f) fclose(f);
    return (int)strlen(ret);
}
