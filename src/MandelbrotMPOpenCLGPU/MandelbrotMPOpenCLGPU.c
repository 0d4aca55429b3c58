/*
 * MandelbrotMPOpenCLGPU: the native OpenCL renderer that Mandelbrot.cs calls through DllImport.
 * Every entry point returns a heap-allocated string, "" on success, else the failed step and its
 * OpenCL error code; the runtime frees it with free(). With log set, each step goes to stdout.
 */
#define CL_TARGET_OPENCL_VERSION 120
#include <CL/cl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

/* Matches Mandelbrot.ContextData, field for field. */
typedef struct
{
    cl_kernel kernel;
    cl_program program;
    cl_command_queue cmdQueue;
    cl_mem imgBuffer;
    cl_mem colorBuffer;
    cl_device_id gpuDevice;
    cl_context context;
} ContextData;

static char *Text(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    char *text = malloc(n + 1);
    va_start(args, format);
    vsnprintf(text, n + 1, format, args);
    va_end(args);
    return text;
}

static char *Fail(const char *step, cl_int err)
{
    return Text("%s failed (OpenCL error %d)", step, err);
}

#define LOG(...) do { if (log) { printf(__VA_ARGS__); printf("\n"); fflush(stdout); } } while (0)

char *MSGPURelease(int log, ContextData *cdata)
{
    if (cdata->kernel) clReleaseKernel(cdata->kernel);
    if (cdata->program) clReleaseProgram(cdata->program);
    if (cdata->cmdQueue) clReleaseCommandQueue(cdata->cmdQueue);
    if (cdata->imgBuffer) clReleaseMemObject(cdata->imgBuffer);
    if (cdata->colorBuffer) clReleaseMemObject(cdata->colorBuffer);
    if (cdata->context) clReleaseContext(cdata->context);
    *cdata = (ContextData){ 0 };
    LOG("OpenCL context released");
    return Text("");
}

/* Fills cdata, releasing what it made when a step fails. */
static char *Prepare(const char *srccode, int log, int w, int h, int colorscnt, const int *colors, ContextData *cdata)
{
    cl_int err;
    cl_platform_id platforms[16];
    cl_uint np = 0;
    if ((err = clGetPlatformIDs(16, platforms, &np)) != CL_SUCCESS || np == 0)
        return Fail("clGetPlatformIDs", err);
    // A GPU where there is one, else the first device there is.
    err = CL_DEVICE_NOT_FOUND;
    for (cl_uint p = 0; p < np && err != CL_SUCCESS; p++)
        err = clGetDeviceIDs(platforms[p], CL_DEVICE_TYPE_GPU, 1, &cdata->gpuDevice, NULL);
    for (cl_uint p = 0; p < np && err != CL_SUCCESS; p++)
        err = clGetDeviceIDs(platforms[p], CL_DEVICE_TYPE_ALL, 1, &cdata->gpuDevice, NULL);
    if (err != CL_SUCCESS)
        return Fail("clGetDeviceIDs", err);
    char name[256] = "";
    clGetDeviceInfo(cdata->gpuDevice, CL_DEVICE_NAME, sizeof(name), name, NULL);
    LOG("OpenCL device: %s", name);

    cdata->context = clCreateContext(NULL, 1, &cdata->gpuDevice, NULL, NULL, &err);
    if (err != CL_SUCCESS) return Fail("clCreateContext", err);
    cdata->cmdQueue = clCreateCommandQueue(cdata->context, cdata->gpuDevice, 0, &err);
    if (err != CL_SUCCESS) return Fail("clCreateCommandQueue", err);
    cdata->program = clCreateProgramWithSource(cdata->context, 1, &srccode, NULL, &err);
    if (err != CL_SUCCESS) return Fail("clCreateProgramWithSource", err);
    if ((err = clBuildProgram(cdata->program, 1, &cdata->gpuDevice, NULL, NULL, NULL)) != CL_SUCCESS)
    {
        size_t size = 0;
        clGetProgramBuildInfo(cdata->program, cdata->gpuDevice, CL_PROGRAM_BUILD_LOG, 0, NULL, &size);
        char *buildlog = calloc(size + 1, 1);
        clGetProgramBuildInfo(cdata->program, cdata->gpuDevice, CL_PROGRAM_BUILD_LOG, size, buildlog, NULL);
        char *text = Text("clBuildProgram failed (OpenCL error %d): %s", err, buildlog);
        free(buildlog);
        return text;
    }
    LOG("OpenCL program built");
    cdata->kernel = clCreateKernel(cdata->program, "Mandelbrot", &err);
    if (err != CL_SUCCESS) return Fail("clCreateKernel", err);
    cdata->imgBuffer = clCreateBuffer(cdata->context, CL_MEM_WRITE_ONLY, sizeof(int) * w * h, NULL, &err);
    if (err != CL_SUCCESS) return Fail("clCreateBuffer image", err);
    cdata->colorBuffer = clCreateBuffer(cdata->context, CL_MEM_READ_ONLY | CL_MEM_COPY_HOST_PTR, sizeof(int) * colorscnt, (void *)colors, &err);
    if (err != CL_SUCCESS) return Fail("clCreateBuffer colors", err);
    LOG("OpenCL buffers created for %dx%d pixels and %d colors", w, h, colorscnt);
    return NULL;
}

char *MSGPUPrepare(const char *srccode, int log, int w, int h, int colorscnt, const int *colors, ContextData *cdata)
{
    char *err = Prepare(srccode, log, w, h, colorscnt, colors, cdata);
    if (err == NULL) return Text("");
    free(MSGPURelease(0, cdata));
    return err;
}

char *MSGPUFrame(int log, int w, int h, double xn, double yn, double wn, double hn, int it, int r,
    int color0, int colorscnt, int *image, ContextData *cdata)
{
    struct timespec ini, end;
    clock_gettime(CLOCK_MONOTONIC, &ini);
    cl_int err = CL_SUCCESS;
    int i = 0;
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(cl_mem), &cdata->imgBuffer);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(cl_mem), &cdata->colorBuffer);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &w);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &h);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(double), &xn);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(double), &yn);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(double), &wn);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(double), &hn);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &it);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &r);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &color0);
    err |= clSetKernelArg(cdata->kernel, i++, sizeof(int), &colorscnt);
    if (err != CL_SUCCESS) return Fail("clSetKernelArg", err);
    size_t global = (size_t)w * h;
    if ((err = clEnqueueNDRangeKernel(cdata->cmdQueue, cdata->kernel, 1, NULL, &global, NULL, 0, NULL, NULL)) != CL_SUCCESS)
        return Fail("clEnqueueNDRangeKernel", err);
    if ((err = clEnqueueReadBuffer(cdata->cmdQueue, cdata->imgBuffer, CL_TRUE, 0, sizeof(int) * global, image, 0, NULL, NULL)) != CL_SUCCESS)
        return Fail("clEnqueueReadBuffer", err);
    clock_gettime(CLOCK_MONOTONIC, &end);
    LOG("OpenCL frame %dx%d drawn in %.2f ms", w, h, (end.tv_sec - ini.tv_sec) * 1e3 + (end.tv_nsec - ini.tv_nsec) / 1e6);
    return Text("");
}

char *MSGPUImage(const char *srccode, int log, int w, int h, double xn, double yn, double wn, double hn,
    int it, int r, int colorscnt, const int *colors, int *image)
{
    ContextData cdata = { 0 };
    char *err = MSGPUPrepare(srccode, log, w, h, colorscnt, colors, &cdata);
    if (*err != '\0') return err;
    free(err);
    err = MSGPUFrame(log, w, h, xn, yn, wn, hn, it, r, colors[0], colorscnt, image, &cdata);
    free(MSGPURelease(log, &cdata));
    return err;
}
