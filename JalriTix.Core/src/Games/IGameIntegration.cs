/*
 * Describes a supported game by id and name, and can remove itself from that game.
 */
namespace JalriTix.Core.Games;

public interface IGameIntegration
{
    string Id { get; }

    string Name { get; }

    void RemoveFromGame();
}
