/*
 * Contracts for tokens that report whether they are current and can be renewed, and for a checker
 * over them.
 */
namespace ElteLix.Library.Collections
{
    public interface IObjectLifetimeTokenChecker
    {
        void CheckObjectLifetimeTokens();
    }


    public interface IObjectLifetimeToken
    {
        bool IsCurrent { get; }
        void Renew();
    }
}
