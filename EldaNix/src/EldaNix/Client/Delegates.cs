/*
 * Declares the delegate type for events that pass a string along with their sender.
 */
namespace EldaNix.Client
{
    public delegate void StringDelegate(object sender, string data);
}
