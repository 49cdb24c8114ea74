/*
 * Stand-in for the phone's system libraries (coredll, toolhelp, ossvcs and HTCSensorSDK): one
 * library, libphone.so, that the build links as libcoredll.so and so on, so that the four names share
 * one loaded copy and one state that the phone program (Phone.cs) sets through the phone_ calls. It holds
 * only the functions the in-call program calls, keeps the state the program sets, and prints one
 * line for each such call. A program started by CreateProcess joins the process list, and waiting
 * on it returns at once.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define POWER_STATE_ON 0x00010000
#define POWER_STATE_IDLE 0x00100000
#define MAX_PROCESSES 64
#define MAX_PATH 260

struct process_info
{
    intptr_t processHandle;
    int32_t processId;
    intptr_t threadHandle;
    int32_t threadId;
};

struct process
{
    int id;
    char name[MAX_PATH];
    char caption[256];
};

static int screen_on = 1;
static short tilt[3];
static int luminance = 255;
static int mains = 0;
static struct process processes[MAX_PROCESSES];
static int process_count = 0;
static int next_process_id = 1000;
static int snapshot_position = 0;
static intptr_t foreground = 0;
static void (*speaker_handler)(int);

static void say(const char *format, ...)
{
    va_list arguments;

    va_start(arguments, format);
    vprintf(format, arguments);
    va_end(arguments);
    printf("\n");
    fflush(stdout);
}

static struct process *find_process(intptr_t id)
{
    for (int index = 0; index < process_count; index++)
    {
        if (processes[index].id == id)
        {
            return &processes[index];
        }
    }

    return NULL;
}

/* A process with a caption has one top-level window, whose handle is the process's id. */
static struct process *window_process(intptr_t hwnd)
{
    struct process *process = find_process(hwnd);

    return (process != NULL && process->caption[0] != 0 ? process : NULL);
}

/* The phone's side: what the user, the calls and the sensors do. */

void phone_set_speaker_handler(void (*handler)(int))
{
    speaker_handler = handler;
}

/* The speakerphone's state lives where the phone keeps it: the handler mirrors it into the registry. */
void phone_speaker(int on)
{
    if (speaker_handler != NULL)
    {
        speaker_handler(on);
    }
}

void phone_screen(int on)
{
    screen_on = on;
}

void phone_tilt(int x, int y, int z)
{
    tilt[0] = (short)x;
    tilt[1] = (short)y;
    tilt[2] = (short)z;
}

void phone_light(int value)
{
    luminance = value;
}

void phone_mains(int on)
{
    mains = on;
}

int phone_process(const char *name, const char *caption, int id)
{
    struct process *process = &processes[process_count];

    process->id = (id != 0 ? id : next_process_id++);
    snprintf(process->name, sizeof process->name, "%s", name);
    snprintf(process->caption, sizeof process->caption, "%s", caption != NULL ? caption : "");
    process_count++;

    return process->id;
}

/* coredll: power, backlight and battery. */

int GetSystemPowerState(char *name, int length, int *flags)
{
    if (length > 0)
    {
        name[0] = 0;
    }

    *flags = (screen_on ? POWER_STATE_ON : POWER_STATE_IDLE);
    return 0;
}

int PowerPolicyNotify(int message, int data)
{
    return 1;
}

int SetSystemPowerState(const char *name, int flags, int options)
{
    if (flags & POWER_STATE_ON)
    {
        screen_on = 1;
        say("screen on");
    }
    else if (flags & POWER_STATE_IDLE)
    {
        screen_on = 0;
        say("screen off");
    }

    return 0;
}

/* The backlight BKL1: answers D0 when lit and D4 when dark. */
int GetDevicePower(const char *device, int flags, int *state)
{
    *state = (screen_on ? 0 : 4);
    return 0;
}

void SystemIdleTimerReset(void)
{
}

uint32_t GetSystemPowerStatusEx(uint8_t *status, int update)
{
    memset(status, 0, 24);
    status[0] = (uint8_t)mains;
    return 1;
}

/* ossvcs: the speakerphone, exported by ordinal 218 on the phone. */

__attribute__((used)) static void set_speaker(int value)
{
    say(value ? "speaker on" : "speaker off");
    phone_speaker(value != 0);
}
__asm__(".globl \"#218\"\n.set \"#218\", set_speaker");

/* coredll: keys, taps and windows. Key code 0 is the keep-awake key that presses nothing. */

void keybd_event(uint8_t key, uint8_t scan, int flags, int extra)
{
    if (flags == 0 && key != 0)
    {
        say("key 0x%02X", key);
    }
}

void mouse_event(int flags, int x, int y, int data, int extra)
{
    if (flags & 0x2)
    {
        say("tap %d %d", x, y);
    }
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

intptr_t GetActiveWindow(void)
{
    return foreground;
}

/* GW_HWNDFIRST (0) gives the first window in list order, any other command the window after hwnd. */
intptr_t GetWindow(intptr_t hwnd, unsigned command)
{
    struct process *process = processes;

    if (command != 0)
    {
        process = find_process(hwnd);

        if (process == NULL)
        {
            return 0;
        }

        process++;
    }

    for (; process < processes + process_count; process++)
    {
        if (process->caption[0] != 0)
        {
            return process->id;
        }
    }

    return 0;
}

intptr_t GetParent(intptr_t hwnd)
{
    return 0;
}

int GetWindowTextLength(intptr_t hwnd)
{
    struct process *process = window_process(hwnd);

    return (process != NULL ? (int)strlen(process->caption) : 0);
}

int GetWindowText(intptr_t hwnd, char *text, int count)
{
    struct process *process = window_process(hwnd);

    if (process == NULL || count < 1)
    {
        return 0;
    }

    snprintf(text, count, "%s", process->caption);
    return (int)strlen(text);
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, intptr_t *processId)
{
    struct process *process = window_process(hwnd);

    *processId = (process != NULL ? process->id : 0);
    return 1;
}

int SetForegroundWindow(intptr_t hwnd)
{
    struct process *process = window_process(hwnd);

    if (process == NULL)
    {
        return 0;
    }

    foreground = hwnd;
    say("foreground %s", process->caption);
    return 1;
}

/* coredll: processes. A process handle is its id. */

int CreateProcess(const char *image, const char *arguments, void *processAttributes, void *threadAttributes,
    int inherit, int flags, void *environment, void *folder, void *startup, struct process_info *info)
{
    int id = phone_process(image, NULL, 0);

    say("started %s", image);
    info->processHandle = info->threadHandle = id;
    info->processId = info->threadId = id;
    return 1;
}

uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
    return 0;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

intptr_t OpenProcess(int flags, int inherit, int id)
{
    return (find_process(id) != NULL ? id : 0);
}

int TerminateProcess(intptr_t handle, uint32_t exitCode)
{
    struct process *process = find_process(handle);

    if (process == NULL)
    {
        return 0;
    }

    say("ended %s", process->name);
    memmove(process, process + 1, (processes + process_count - process - 1) * sizeof(struct process));
    process_count--;
    return 1;
}

/* toolhelp: one snapshot at a time, walked in list order into the caller's PROCESSENTRY32 bytes. */

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t id)
{
    return 1;
}

int CloseToolhelp32Snapshot(intptr_t handle)
{
    return 1;
}

int Process32Next(intptr_t handle, uint8_t *entry)
{
    if (snapshot_position >= process_count)
    {
        return 0;
    }

    struct process *process = &processes[snapshot_position++];
    uint32_t id = (uint32_t)process->id;
    uint32_t threads = 1;

    memcpy(entry + 8, &id, 4);
    memcpy(entry + 20, &threads, 4);
    memset(entry + 36, 0, MAX_PATH * 2);

    for (int index = 0; process->name[index] != 0; index++)
    {
        entry[36 + index * 2] = (uint8_t)process->name[index];
    }

    return 1;
}

int Process32First(intptr_t handle, uint8_t *entry)
{
    snapshot_position = 0;
    return Process32Next(handle, entry);
}

/* HTCSensorSDK: the sensor handle is the sensor's number, 1 for the G-sensor and 2 for light. */

intptr_t HTCSensorOpen(int sensor)
{
    return sensor;
}

void HTCSensorClose(intptr_t handle)
{
}

intptr_t HTCSensorGetDataOutput(intptr_t handle, uint8_t *data)
{
    if (handle == 1)
    {
        memset(data, 0, 20);
        memcpy(data, tilt, sizeof tilt);
    }
    else
    {
        memset(data, 0, 8);
        data[4] = (uint8_t)luminance;
    }

    return 1;
}
