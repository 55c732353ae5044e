/*
 * Contract for a component that is known only by a string Id.
 */
namespace Calbetor.GraphQL.Model.Interfaces
{
    public interface IComponent
    {
        string Id { get; }
    }
}
