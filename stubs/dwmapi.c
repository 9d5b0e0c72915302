/* Stand-in for Windows' dwmapi.dll, for running SylaVo under Mono on X11 (built into libdwmapi.so
 * by src/SylaVo.csproj off Windows). X has no Desktop Window Manager, so the attribute query fails
 * and CaptureEngine.CaptureWindow falls back to GetWindowRect, as it does when DWM is off. */
int DwmGetWindowAttribute(void *hwnd, int attribute, void *value, int size)
{
    return (int)0x80004005; /* E_FAIL */
}
