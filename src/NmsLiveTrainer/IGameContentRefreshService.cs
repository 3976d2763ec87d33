/*
 * Produces a game content catalogue asynchronously and accepts a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NmsLiveTrainer
{
    public interface IGameContentRefreshService
    {
        Task<GameContentCatalogue> RefreshAsync(CancellationToken cancellationToken);
    }
}
