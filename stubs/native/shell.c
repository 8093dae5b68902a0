/* Stand-in for the one shell32.dll function the tool calls: there is no Windows shell here. */

int SetCurrentProcessExplicitAppUserModelID(const unsigned short *id)
{
    (void)id;
    return 0; /* S_OK */
}
