/*
 * Event data holding one ENGINE_STATE, fixed when the object is constructed.
 */
using System;

namespace AppWriter
{
    public class StateEventArgs : EventArgs
    {
        public ENGINE_STATE State { get; }

        public StateEventArgs(ENGINE_STATE state)
        {
            State = state;
        }
    }
}
