/*
 * Stand-in for the Windows XInput library (Xinput1_4.dll): the one entry point BioAssemblyBot.Core's
 * XInputFunctions imports, XInputGetState, built as a Linux shared object so Mono can load it.
 * There is no game controller here: the controllers' state is read on every call from the text file
 * that the environment variable XINPUT_STATE_FILE names, one line per connected controller:
 *   <userIndex> <packetNumber> <buttons> <triggerLeft> <triggerRight> <thumbLX> <thumbLY> <thumbRX> <thumbRY>
 * (buttons as a number, e.g. 0x20 for Back; triggers 0..255; sticks -32768..32767).
 * A user index without a line, or no file, is a controller that is not connected.
 */
#include <stdio.h>
#include <stdlib.h>

#define ERROR_SUCCESS 0u
#define ERROR_BAD_ARGUMENTS 160u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

/* Same layout as XInputGamepadState / XInputState in src/Gamepad/XInput. */
typedef struct {
    unsigned short wButtons;
    unsigned char bLeftTrigger;
    unsigned char bRightTrigger;
    short sThumbLX;
    short sThumbLY;
    short sThumbRX;
    short sThumbRY;
} XINPUT_GAMEPAD;

typedef struct {
    unsigned int dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

unsigned int XInputGetState(unsigned int dwUserIndex, XINPUT_STATE *pState)
{
    const char *path = getenv("XINPUT_STATE_FILE");
    unsigned int result = ERROR_DEVICE_NOT_CONNECTED;
    unsigned long user, packet, lt, rt;
    long buttons;
    long lx, ly, rx, ry;
    char line[256];
    FILE *file;

    if (dwUserIndex > 3 || pState == NULL)
        return ERROR_BAD_ARGUMENTS;
    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return ERROR_DEVICE_NOT_CONNECTED;
    while (fgets(line, sizeof line, file) != NULL)
    {
        if (sscanf(line, "%lu %lu %li %lu %lu %li %li %li %li", &user, &packet, &buttons, &lt, &rt, &lx, &ly, &rx, &ry) != 9
            || user != dwUserIndex)
            continue;
        pState->dwPacketNumber = (unsigned int)packet;
        pState->Gamepad.wButtons = (unsigned short)buttons;
        pState->Gamepad.bLeftTrigger = (unsigned char)lt;
        pState->Gamepad.bRightTrigger = (unsigned char)rt;
        pState->Gamepad.sThumbLX = (short)lx;
        pState->Gamepad.sThumbLY = (short)ly;
        pState->Gamepad.sThumbRX = (short)rx;
        pState->Gamepad.sThumbRY = (short)ry;
        result = ERROR_SUCCESS;
        break;
    }
    fclose(file);
    return result;
}
