using System;
using System.Linq;

namespace EVRENO.Contracts
{
    /// <summary>
    /// Interface for setting a status visualization
    /// </summary>
    public interface StatusCommunicator : IDisposable
    {
        /// <summary>
        /// Set's a value on the StatusCommunicator
        /// </summary>
        /// <param name="part">which part to be set</param>
        /// <param name="vid">which value_ident to be set</param>
        /// <param name="value">the value to set</param>
        void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, int value);

        /// <summary>
        /// Set's a value on the StatusCommunicator
        /// </summary>
        /// <param name="part">which part to be set</param>
        /// <param name="vid">which value_ident to be set</param>
        /// <param name="value">the value to set</param>
        void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, string value);

        /// <summary>
        /// Set's a value on the StatusCommunicator
        /// </summary>
        /// <param name="part">which part to be set</param>
        /// <param name="vid">which value_ident to be set</param>
        /// <param name="value">the value to set</param>
        void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, bool value);

        /// <summary>
        /// gets a value from the StatusCommunicator
        /// </summary>
        /// <param name="part">which part to be read</param>
        /// <param name="vid">which value_ident to be read</param>
        /// <returns>a value based of the item selled by part and value_ident</returns>
        object getValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid);

        /// <summary>
        /// increments the Progress Bar
        /// </summary>
        /// <param name="inc">the number of ticks to increment</param>
        void incProgValue(int inc);
    }

    /// <summary>
    /// Parts to address
    /// </summary>
    public enum StatusCommunicator_PartIdentifier : int
    {
        /// <summary>
        /// All parts
        /// </summary>
        all,

        /// <summary>
        /// Set's the caption
        /// </summary>
        Caption,

        /// <summary>
        /// Set's something on the progress bar
        /// </summary>
        ProgressBar,

        /// <summary>
        /// Set's something on the status label
        /// </summary>
        StatusLabel,

        /// <summary>
        /// Set's something on the cancel button
        /// </summary>
        CancelButton
    }

    /// <summary>
    /// Values to address
    /// </summary>
    public enum StatusCommunicator_ValueIdentifier : int
    {
        /// <summary>
        /// Sets the visibility of an item
        /// </summary>
        Visibility,

        /// <summary>
        /// Sets the maximum value of a bar
        /// </summary>
        MaxValue,

        /// <summary>
        /// Sets the minimum value of a bar
        /// </summary>
        MinValue,

        /// <summary>
        /// Sets the current value of a bar
        /// </summary>
        Value,

        /// <summary>
        /// Sets/UnsetL the progress bar to use an intermediate animation
        /// </summary>
        Intermediate
    }
}
