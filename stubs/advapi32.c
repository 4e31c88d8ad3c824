/*
 * Stand-in for advapi32.dll on Linux, built as libadvapi32.so for Mono. advapi32 is part of
 * Windows; this replaces only the three calls that RegistryHelper.SetExistingInt makes
 * (RegOpenKeyA, RegSetValueEx, RegCloseKey) and writes a DWORD into Mono's file registry, the
 * store that Microsoft.Win32.Registry uses on Mono: HKEY_CURRENT_USER is
 * $HOME/.mono/registry/CurrentUser, a subkey is a folder (lowercased, '\' as '/') and its values
 * are in values.xml. Non-ASCII letters of a subkey are not lowercased.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define HKEY_CURRENT_USER 0x80000001u
#define REG_DWORD 4

/* A handle is the key's folder, allocated by RegOpenKeyA and freed by RegCloseKey. */
int RegOpenKeyA(uint32_t key, const char *subKey, char **result)
{
  const char *home = getenv("HOME");
  struct stat st;
  char *dir, *p;
  if (key != HKEY_CURRENT_USER || home == NULL || result == NULL)
    return ERROR_INVALID_HANDLE;
  if (subKey == NULL)
    subKey = "";
  dir = malloc(strlen(home) + strlen(subKey) + 40);
  p = dir + sprintf(dir, "%s/.mono/registry/CurrentUser/", home);
  for (; *subKey; subKey++)
    *p++ = *subKey == '\\' ? '/' : (char)tolower((unsigned char)*subKey);
  *p = '\0';
  if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
    free(dir);
    return ERROR_FILE_NOT_FOUND;
  }
  *result = dir;
  return ERROR_SUCCESS;
}

/* Appends the UTF-16 name as UTF-8, escaped for an XML attribute. */
static char *append_name(char *p, const uint16_t *name)
{
  for (; *name; name++) {
    uint32_t c = *name;
    if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
    if (c == '&') p += sprintf(p, "&amp;");
    else if (c == '<') p += sprintf(p, "&lt;");
    else if (c == '>') p += sprintf(p, "&gt;");
    else if (c == '"') p += sprintf(p, "&quot;");
    else if (c == '\'') p += sprintf(p, "&apos;");
    else if (c < 0x80) *p++ = (char)c;
    else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
  }
  return p;
}

/* Replaces the value of that name in values.xml, or adds it before </values>. */
int RegSetValueEx(char *handle, const uint16_t *name, void *reserved, int kind, const int32_t *data, int size)
{
  char path[4096], *text = NULL, *element, *head, *start, *end;
  size_t nameLength = 0, length = 0;
  FILE *file;
  (void)reserved;
  if (handle == NULL)
    return ERROR_INVALID_HANDLE;
  if (name == NULL || data == NULL || kind != REG_DWORD || size != 4)
    return ERROR_INVALID_PARAMETER;
  while (name[nameLength]) nameLength++;
  element = malloc(nameLength * 6 + 64);
  head = element + sprintf(element, "<value name=\"");
  head = append_name(head, name);
  head += sprintf(head, "\"");
  sprintf(head, "\ntype=\"int\">%d</value>\n", (int)*data);

  snprintf(path, sizeof path, "%s/values.xml", handle);
  if ((file = fopen(path, "rb")) != NULL) {
    fseek(file, 0, SEEK_END);
    length = (size_t)ftell(file);
    rewind(file);
    text = malloc(length + 1);
    length = fread(text, 1, length, file);
    text[length] = '\0';
    fclose(file);
  }
  if (text == NULL || (end = strstr(text, "</values>")) == NULL) {
    free(text);
    text = strdup("<values>\n</values>\n");
    end = strstr(text, "</values>");
  }
  *head = '\0';
  start = strstr(text, element);
  *head = '\n';
  if (start != NULL) {
    end = strstr(start, "</value>");
    end = end ? end + strlen("</value>") : start;
    if (*end == '\n') end++;
  } else
    start = end;

  if ((file = fopen(path, "wb")) == NULL) {
    free(text);
    free(element);
    return ERROR_FILE_NOT_FOUND;
  }
  fwrite(text, 1, (size_t)(start - text), file);
  fputs(element, file);
  fputs(end, file);
  fclose(file);
  free(text);
  free(element);
  return ERROR_SUCCESS;
}

int RegCloseKey(char *handle)
{
  if (handle == NULL)
    return ERROR_INVALID_HANDLE;
  free(handle);
  return ERROR_SUCCESS;
}
