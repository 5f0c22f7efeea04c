/*
 * Names three states of replay readiness: recording, complete and unreadable.
 */
namespace DalviLia.ChestCounter
{
    internal enum ReplayReadiness
    {
        Recording,

        Complete,

        Unreadable
    }
}
