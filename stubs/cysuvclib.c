/* Stand-in, off Windows, for the camera SDK's library cysuvclib.dll and its camera: two
   simulated cameras that render a moving pattern at about 30 fps. A recording is the raw
   frames: it is no encoder. CysLibInit, the SDK's licence check, refuses every serial;
   only a test's own call to CysStubLicense(1) lets it pass. While refused, there is no camera. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

typedef struct
{
    unsigned d1;
    unsigned short d2, d3;
    unsigned char d4[8];
} GUID;

/* the current media types of the preview and the still pin */
static const struct { unsigned fourcc; int width, height; } types[2] = {{0x32595559, 640, 480}, {0x47504A4D, 1280, 720}};

typedef struct
{
    const char *friendlyName, *displayName;
    int open, size;
    volatile int video, still;
    void (*streamingCB)(void *cam, unsigned char *buffer, int size);
    void (*stillCB)(void *cam, unsigned char *buffer, int size, int isSoftwareTrig);
    pthread_t thread;
    pthread_mutex_t lock;
    unsigned char *frame;
    unsigned frames;
    double stamps[256];
    FILE *record;
} Camera;

static Camera cams[2] = {{"Simulated Camera 1", "\\\\?\\usb#simulated_camera_1"},
                         {"Simulated Camera 2", "\\\\?\\usb#simulated_camera_2"}};
static int allowed, licensed;
#define CAM ((Camera *)cam)

void CysStubLicense(int allow)
{
    allowed = allow;
}

int CysLibInit(unsigned sn)
{
    if (!(licensed = allowed))
        fprintf(stderr, "cysuvclib stand-in: serial %u refused\n", sn);
    return licensed;
}

void CysLibRelease(void)
{
    licensed = 0;
}

static Camera *get(void *cam)
{
    return licensed && (cam == &cams[0] || cam == &cams[1]) ? cam : NULL;
}

int CysEnumVideoDevices(void)
{
    return licensed ? 2 : 0;
}

void *CysGetDeviceFromIndex(int index)
{
    return index == 0 || index == 1 ? get(&cams[index]) : NULL;
}

int CysIsSameDevie(void *cam1, void *cam2)
{
    return cam1 == cam2 && get(cam1);
}

int CysGetFriendlyName(void *cam, wchar16 *name)
{
    return get(cam) && to_utf16(CAM->friendlyName, name, 64);
}

int CysGetDisplayName(void *cam, wchar16 *name)
{
    return get(cam) && to_utf16(CAM->displayName, name, 64);
}

int CysGetCurrentMediaType(void *cam, GUID category, GUID *format, int *width, int *height)
{
    int pin = category.d1 == 0xfb6c428a; /* the still pin, else the preview pin */
    GUID subtype = {types[pin].fourcc, 0, 0x10, {0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71}};
    if (!get(cam))
        return 0;
    *format = subtype;
    *width = types[pin].width;
    *height = types[pin].height;
    return 1;
}

/* 24-bit BGR, top row first: stripes moving with the frame count */
static unsigned char *render(Camera *c, int pin, int *size)
{
    int i, w = types[pin].width;
    unsigned char *frame = malloc(*size = w * types[pin].height * 3);
    for (i = 0; i < *size; i++)
    {
        frame[i] = i % 3 ? i / 3 % w * 255 / w : (i / 3 % w + i / 3 / w + 4 * c->frames) & 255;
    }
    return frame;
}

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void *stream(void *cam)
{
    unsigned char *frame;
    int size;
    while (CAM->video)
    {
        frame = render(cam, 0, &size);
        pthread_mutex_lock(&CAM->lock);
        free(CAM->frame);
        CAM->frame = frame;
        CAM->size = size;
        CAM->stamps[CAM->frames++ % 256] = now();
        if (CAM->record)
            fwrite(frame, 1, size, CAM->record);
        pthread_mutex_unlock(&CAM->lock);
        if (CAM->streamingCB)
            CAM->streamingCB(cam, frame, size);
        if (CAM->still)
        {
            CAM->still = 0;
            frame = render(cam, 1, &size);
            CAM->stillCB(cam, frame, size, 1);
            free(frame);
        }
        usleep(1000000 / 30);
    }
    return NULL;
}

int CysOpenDevice(void *cam)
{
    return get(cam) && (CAM->open = 1);
}

int CysConfigDevice(void *cam)
{
    return get(cam) && CAM->open;
}

int CysGetOpenStatus(void *cam)
{
    return get(cam) && CAM->open;
}

int CysGetVideoStatus(void *cam)
{
    return get(cam) ? CAM->video : 0;
}

int CysRegisterStreamingCallback(void *cam, void (*callback)(void *, unsigned char *, int))
{
    return get(cam) && (CAM->streamingCB = callback);
}

int CysRegisterStillCallback(void *cam, void (*callback)(void *, unsigned char *, int, int))
{
    return get(cam) && (CAM->stillCB = callback);
}

int CysStartStreaming(void *cam)
{
    if (!get(cam) || !CAM->open)
        return 0;
    if (!CAM->video)
    {
        CAM->video = 1;
        pthread_create(&CAM->thread, NULL, stream, cam);
    }
    return 1;
}

int CysStartRecording(void *cam, const wchar16 *path)
{
    char file[4096];
    if (!get(cam) || CAM->video != 1)
        return 0;
    pthread_mutex_lock(&CAM->lock);
    if ((CAM->record = fopen(to_path(path, file, sizeof file), "wb")))
        CAM->video = 3;
    pthread_mutex_unlock(&CAM->lock);
    return CAM->video == 3;
}

int CysStopRecording(void *cam)
{
    if (!get(cam) || CAM->video != 3)
        return 0;
    pthread_mutex_lock(&CAM->lock);
    fclose(CAM->record);
    CAM->record = NULL;
    CAM->video = 1;
    pthread_mutex_unlock(&CAM->lock);
    return 1;
}

/* Waits for the streaming thread, so no callback comes after it returns. */
int CysStopStreaming(void *cam)
{
    if (!get(cam) || !CAM->video)
        return 0;
    CysStopRecording(cam);
    CAM->video = 0;
    pthread_join(CAM->thread, NULL);
    return 1;
}

void CysCloseDevice(void *cam)
{
    CysStopStreaming(cam);
    if (get(cam))
        CAM->open = 0;
}

/* frames per second over the last interval, in milliseconds */
double CysCaculateFrameRate(void *cam, int enable, int interval)
{
    double since = now() - interval / 1000.0;
    int i, n = 0;
    for (i = 0; get(cam) && enable && CAM->video && i < 256; i++)
        n += CAM->stamps[i] > since;
    return interval > 0 ? n * 1000.0 / interval : 0;
}

int CysGrabberStreamingFrameSize(void *cam, int *size)
{
    return get(cam) && CAM->video && (*size = CAM->size);
}

int CysGrabberStreamingFrame(void *cam, unsigned char *buffer)
{
    if (!get(cam) || !CAM->video || !CAM->frame)
        return 0;
    pthread_mutex_lock(&CAM->lock);
    memcpy(buffer, CAM->frame, CAM->size);
    pthread_mutex_unlock(&CAM->lock);
    return 1;
}

int CysTrigStill(void *cam)
{
    return get(cam) && CAM->video && CAM->stillCB && (CAM->still = 1);
}
