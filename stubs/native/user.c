/* Stand-in for the user32.dll window functions the tool calls: there is no window manager to
 * ask, so a window is never minimized and showing or raising it always succeeds. */

int IsIconic(void *window)
{
    (void)window;
    return 0;
}

int ShowWindowAsync(void *window, int command)
{
    (void)window;
    (void)command;
    return 1;
}

int SetForegroundWindow(void *window)
{
    (void)window;
    return 1;
}
