/*
 * Lists six chat system choices, numbered 0 to 5 in declaration order.
 */
namespace KNLib
{
    public enum ChatSystem
    {
        DE,
        AT,
        CH,
        COM,
        MFC,
        TEST
    }
}
