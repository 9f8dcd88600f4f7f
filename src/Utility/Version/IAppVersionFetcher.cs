/*
 * An interface with one method that returns an ApplicationVersion.
 */
namespace Shared.Utility.Version;

public interface IAppVersionFetcher
{
    ApplicationVersion Version();
}
