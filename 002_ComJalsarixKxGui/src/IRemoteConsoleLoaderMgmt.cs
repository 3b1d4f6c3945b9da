/*
 * Contract for a RemoteConsoleLoader: init and update take a string parameter, and there is also
 * cleanup and access to the loader.
 */
namespace Com.Jalsarix.KxGui
{
    public interface IRemoteConsoleLoaderMgmt
    {
        void InitRemoteConsoleLoader(string param);
        void UpdateRemoteConsoleLoader(string param);
        void CleanupRemoteConsoleLoader();
        RemoteConsoleLoader RemoteConsoleLoader { get; }
    }
}
