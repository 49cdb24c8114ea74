/*
 * Key codes of the phone's own keys for UserInterface.PressKey. Nothing stands for no key: pressing
 * it changes nothing on screen but keeps the phone awake.
 */
namespace Touch_InCall_Screen_Tweak
{
    enum PocketPCKeys
    {
        Nothing = 0x00,
        LeftSoftKey = 0x70
    }
}
