# Switches the display to the PC screen only, as Windows+P does.
DisplaySwitch.exe /internal
