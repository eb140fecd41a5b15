/*
 * Declares an empty class with no fields, members or behaviour.
 */
namespace EldaNix.MessageHandler
{
    public class Acknowledgement
    {
    }
}
