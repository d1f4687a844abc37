/*
 * Stand-in for sda_lib_101.dll, the native detection engine that src/dai_lib_wrapper/DAI.cs calls.
 * The real engine cannot be had here. This one compares each frame with the session's previous
 * frame where the mask is black and counts the groups of changed pixels. It never grants a
 * licence.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Same fields in the same order as DAI.DAI_PARAMETERS. */
typedef struct
{
    int processType, resolution, learningRate, smoothing, betterAspect, shade, gain;
    int maxObjectsNumber, minAmplitude, minActiveLifeTime, maxInActiveLifeTime;
    int activeCalibration, levelCalibration, fileIdCalibration;
    int pedestrianMaxHeight, pedestrianMinHeight, displayTrackerInfo;
    int config, rawrecords, antirebond, framePeriod;
    int nbFences, x1, y1, x2, y2, x3, y3, x4, y4, x5, y5, x6, y6, x7, y7, x8, y8;
    int cx1, cy1, cx2, cy2, cx3, cy3, cx4, cy4;
    char cameraId[256];
} DAI_PARAMETERS;

typedef struct
{
    int out1, out2, out3, out4;
} DAI_OUTPUT;

typedef struct
{
    unsigned char *previous;
    int width, height;
    DAI_OUTPUT results;
} SESSION;

void *DAI_Init(void)
{
    SESSION *session = calloc(1, sizeof(SESSION));
    return session ? (void *)session : (void *)(intptr_t)-1;
}

int DAI_Close(SESSION *session)
{
    free(session->previous);
    free(session);
    return 1;
}

int DAI_SetLicence(SESSION *session, int type, const char *ac, const char *lk, int *isLicenseSet)
{
    *isLicenseSet = 0;
    return 0;
}

/* Counts the 4-connected groups of changed pixels, clearing each group as it is counted. */
static int count_objects(unsigned char *changed, int width, int height)
{
    int objects = 0;
    int *stack = malloc(sizeof(int) * width * height);
    for (int start = 0; start < width * height; start++)
    {
        if (!changed[start])
            continue;
        objects++;
        int top = 0;
        stack[top++] = start;
        changed[start] = 0;
        while (top > 0)
        {
            int i = stack[--top], x = i % width, y = i / width;
            int neighbours[4] = { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1,
                                  y > 0 ? i - width : -1, y < height - 1 ? i + width : -1 };
            for (int n = 0; n < 4; n++)
            {
                if (neighbours[n] >= 0 && changed[neighbours[n]])
                {
                    changed[neighbours[n]] = 0;
                    stack[top++] = neighbours[n];
                }
            }
        }
    }
    free(stack);
    return objects;
}

int DAI_setFrame(SESSION *session, DAI_PARAMETERS *params, const unsigned char *img, const unsigned char *mask, int width, int height)
{
    int pixels = width * height, objects = 0;
    if (session->previous && session->width == width && session->height == height)
    {
        unsigned char *changed = calloc(pixels, 1);
        for (int i = 0; i < pixels; i++)
        {
            const unsigned char *m = mask + i * 3;
            if (m[0] || m[1] || m[2])
                continue;
            for (int b = 0; b < 3; b++)
            {
                if (abs(img[i * 3 + b] - session->previous[i * 3 + b]) > params->minAmplitude)
                    changed[i] = 1;
            }
        }
        objects = count_objects(changed, width, height);
        free(changed);
    }
    else
    {
        free(session->previous);
        session->previous = malloc(pixels * 3);
        session->width = width;
        session->height = height;
    }
    memcpy(session->previous, img, pixels * 3);
    session->results.out1 = objects;
    session->results.out2 = objects > params->maxObjectsNumber ? 1 : 2;
    session->results.out3 = 0;
    session->results.out4 = 0;
    return 1;
}

int DAI_getProcessResults(SESSION *session, DAI_OUTPUT *out)
{
    *out = session->results;
    return 1;
}
