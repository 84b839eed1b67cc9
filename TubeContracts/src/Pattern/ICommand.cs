/*
 * Command contract with a normal and a preliminary execute; the moveable variant adds moving to a
 * point.
 */
using System.Drawing;

namespace TubeContracts.Pattern
{
    public interface ICommand
    {
        void Execute(object parameter);
        void PreliminaryExecute(object parameter);
    }

    public interface IMoveableObjectCommand : ICommand
    {
        void Move(Point p);
    }
}
