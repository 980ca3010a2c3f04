/*
 * Where a Syncer keeps its folder mapping and the records of the files it has downloaded.
 */
namespace TelbeZo.Core;

public interface IStorage
{
    Task<Mapping> LoadMappings(CancellationToken token);

    Task<LocalFileInfo[]> LoadInfo(CancellationToken token);

    Task SetInfo(LocalFileInfo info, CancellationToken token);

    Task SaveMapping(Mapping mapping, CancellationToken token);
}
