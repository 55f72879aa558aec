/*
 * Exposes a single lookup of the local AnyDesk ID as a string.
 */
namespace App.Interfaces
{
    public interface IAnyDeskService
    {
        string TryGetAnyDeskId();
    }
}
