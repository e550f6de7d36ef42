/*
 * Contract for a list editor that moves, adds and deletes its current item, reports which of those
 * actions are allowed, and signals changes.
 */
using System;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant
{
    public interface IItemMovable
    {
        void MoveCurrentItemUp();

        void MoveCurrentItemDown();

        void AddItem();

        void DeleteCurrentItem();

        Boolean CanMoveItemUp { get; }

        Boolean CanMoveItemDown { get; }

        Boolean CanAddItem { get; }

        Boolean CanDeleteItem { get; }

        event EventHandler Changed;
    }
}
