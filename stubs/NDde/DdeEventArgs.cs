// Stands in for NDde's DdeEventArgs: the base of the arguments of DDE events.
using System;

namespace NDde
{
    public class DdeEventArgs : EventArgs
    {
    }
}
