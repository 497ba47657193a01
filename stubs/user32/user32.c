/* A stand-in for the three user32.dll window-style calls of FullScreenWebApp's overlay, for Mono
   outside Windows, where there is no Windows window manager. Built into libuser32.so beside the exe. */
#include <stdint.h>

#define MAX_KEPT 64

static struct { void *hwnd; int32_t index; int32_t value; } kept[MAX_KEPT];
static int count;

static int32_t *find(void *hwnd, int32_t index, int add)
{
    for (int i = 0; i < count; i++)
        if (kept[i].hwnd == hwnd && kept[i].index == index)
            return &kept[i].value;
    if (!add || count == MAX_KEPT)
        return 0;
    kept[count].hwnd = hwnd;
    kept[count].index = index;
    kept[count].value = 0;
    return &kept[count++].value;
}

int32_t GetWindowLong(void *hwnd, int32_t index)
{
    int32_t *value = find(hwnd, index, 0);
    return value ? *value : 0;
}

int32_t SetWindowLong(void *hwnd, int32_t index, int32_t new_value)
{
    int32_t *value = find(hwnd, index, 1);
    int32_t old = value ? *value : 0;
    if (value)
        *value = new_value;
    return old;
}

int32_t SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags)
{
    return 1;
}
