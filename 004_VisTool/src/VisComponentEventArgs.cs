/*
 * Event data carrying the VisComponent an event concerns.
 */
using System;

namespace VisTool{
public class VisComponentEventArgs : EventArgs
{
    public VisComponent Component;
    public VisComponentEventArgs(VisComponent Component)
    {
        this.Component = Component;
    }
}
}
