/*
 * Event argument types for card events: one carries no data, the other carries a card data model.
 */
using System;

namespace Dallerel.EventArguments
{
    public class CardEventArgs : EventArgs
    {
    }

    public class EltarelCardEventArgs : EventArgs
    {
        public EltarelCardDataModel cardDataModel { get; set; }
    }
}
