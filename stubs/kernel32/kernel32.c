/*
 * Replacement for the two INI functions of Windows' kernel32 that Tool.cs imports, for Mono on
 * Linux, where there is no kernel32. Built into libkernel32.so beside EWaybillPrintEx.dll.
 * Strings arrive as UTF-8; a backslash in the path is a path separator; section and key names
 * match regardless of case.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Turns the Windows path that Tool builds into a Linux one. */
static char *unix_path(const char *path)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    return p;
}

/* Strips white space (and a trailing \r) from both ends, in place. */
static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
    {
        s++;
    }
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
    {
        *--end = '\0';
    }
    return s;
}

/* Reads the whole file; NULL when it does not exist. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(n + 1);
    n = (long)fread(text, 1, n, f);
    text[n] = '\0';
    fclose(f);
    return text;
}

/* Cuts the next line off the text at *cursor; NULL at the end. */
static char *next_line(char **cursor)
{
    char *line = *cursor;
    if (line == NULL || *line == '\0')
    {
        return NULL;
    }
    char *end = strchr(line, '\n');
    if (end != NULL)
    {
        *end = '\0';
        *cursor = end + 1;
    }
    else
    {
        *cursor = line + strlen(line);
    }
    return line;
}

/* For a line "[name]", returns whether name is section; -1 when the line is no section header. */
static int section_header(char *line, const char *section)
{
    char *t = trim(line);
    char *close = strchr(t, ']');
    if (*t != '[' || close == NULL)
    {
        return -1;
    }
    *close = '\0';
    return strcasecmp(trim(t + 1), section) == 0;
}

/* For a line "key=value", returns the value when the key is key, else NULL. */
static char *key_value(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
    {
        return NULL;
    }
    *eq = '\0';
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char *path = unix_path(filePath);
    char *text = read_all(path);
    char *cursor = text, *line, *found = NULL;
    int inSection = 0;
    while (found == NULL && (line = next_line(&cursor)) != NULL)
    {
        char copy[strlen(line) + 1];
        strcpy(copy, line);
        int header = section_header(copy, section);
        if (header >= 0)
        {
            inSection = header;
        }
        else if (inSection)
        {
            found = key_value(line, key);
        }
    }
    const char *value = found != NULL ? found : def != NULL ? def : "";
    int length = 0;
    if (size > 0)
    {
        length = (int)strlen(value) < size - 1 ? (int)strlen(value) : size - 1;
        memcpy(retVal, value, length);
        retVal[length] = '\0';
    }
    free(text);
    free(path);
    return length;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *path = unix_path(filePath);
    char *text = read_all(path);
    FILE *f = fopen(path, "w");
    free(path);
    if (f == NULL)
    {
        free(text);
        return 0;
    }
    char *cursor = text, *line;
    int inSection = 0, sectionSeen = 0, written = 0;
    while ((line = next_line(&cursor)) != NULL)
    {
        char copy[strlen(line) + 1];
        strcpy(copy, line);
        int header = section_header(copy, section);
        if (header >= 0)
        {
            // Leaving the section without the key: it goes at the section's end.
            if (inSection && !written)
            {
                fprintf(f, "%s=%s\n", key, val);
                written = 1;
            }
            inSection = header;
            sectionSeen |= header;
        }
        else if (inSection && !written)
        {
            strcpy(copy, line);
            if (key_value(copy, key) != NULL)
            {
                fprintf(f, "%s=%s\n", key, val);
                written = 1;
                continue;
            }
        }
        fprintf(f, "%s\n", line);
    }
    if (!written)
    {
        if (!sectionSeen)
        {
            fprintf(f, "[%s]\n", section);
        }
        fprintf(f, "%s=%s\n", key, val);
    }
    free(text);
    return fclose(f) == 0;
}
