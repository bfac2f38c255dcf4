/*
 * Puts a caption label, a progress bar and a status label into a StackPanel, all hidden at first,
 * and lets callers set or read them through StatusCommunicator. Each access to the controls goes
 * through Dispatcher.Invoke, which blocks until the UI thread has run it. Because of this, worker
 * threads can call the class. The public setValue overloads box their argument and pass it to a
 * private object overload. That overload picks the control by part and ignores values of the wrong
 * type. Dispose removes the three controls and clears their fields.
 */
using EVRENO.Contracts;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

namespace VelvoBex
{
    public partial class StatusComClass : StatusCommunicator, IDisposable
    {
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool _isDisposed;

        private StackPanel _parent;
        private Label theCaption;
        private ProgressBar theBar;
        private Label theLabel;

        public StatusComClass(StackPanel parent)
        {
            _parent = parent;

            if (_parent == null)
            {
                // A null panel throws before any control is created.
                throw new NullReferenceException();
            }

            // The controls are created synchronously on the panel's thread. The constructor
            // returns only after all three are in the panel, in the order caption, bar, label.
            parent.Dispatcher.Invoke(new Action(() =>
            {

                theCaption = new Label();
                theCaption.Margin = new Thickness(-8);
                theCaption.Height = 10;
                theCaption.FontSize= 8;

                theCaption.FontWeight = System.Windows.FontWeights.DemiBold;
                _parent.Children.Add(theCaption);
                theCaption.Visibility = Visibility.Collapsed;
                theBar = new ProgressBar();
                theBar.Margin = new Thickness(-8);
                theBar.Width = 40;
                theBar.Height = 10;
                _parent.Children.Add(theBar);
                theBar.Visibility = Visibility.Collapsed;
                // The default range is 0 to 100, so callers can pass percentages until MaxValue
                // changes the range.
                theBar.Maximum = 100;


                theLabel = new Label();
                theLabel.Margin = new Thickness(-8);
                theLabel.Height = 10;
                theLabel.FontSize = 8;
                theLabel.FontWeight = System.Windows.FontWeights.Light;
                _parent.Children.Add(theLabel);
                theLabel.Visibility = Visibility.Collapsed;
            }));





        }

        /// <summary>
        /// Only the first call has any effect. After it, theCaption, theBar and theLabel are null.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed == true)
            {
                return;
            }

            _parent.Dispatcher.Invoke(new Action(() =>
            {
                _parent.Children.Remove(theCaption);
                _parent.Children.Remove(theBar);
                _parent.Children.Remove(theLabel);

                theCaption = null;
                theBar = null;
                theLabel = null;
            }));
            _isDisposed = true;
        }

        public void incProgValue(int inc)
        {

            theBar.Dispatcher.Invoke(new Action(() =>
            {
                // WPF keeps Value within Minimum and Maximum. For example, at 95 with Maximum 100,
                // an increment of 10 gives 100.
                theBar.Value += inc;
            }));
        }

        private void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, object value)
        {
            // For the whole group, only Visibility is handled, and only with a bool. Any other vid
            // or value type is ignored.
            if (part == StatusCommunicator_PartIdentifier.all)
            {
                if (vid == StatusCommunicator_ValueIdentifier.Visibility)
                {
                    if (!(value is bool))
                    {
                        return;
                    }
                    bool b = (bool)value;

                    theBar.Dispatcher.Invoke(new Action(() =>
                    {
                        theBar.Visibility = (b) ? Visibility.Visible : Visibility.Collapsed;
                    }));

                    theLabel.Dispatcher.Invoke(new Action(() =>
                    {
                        theLabel.Visibility = (b) ? Visibility.Visible : Visibility.Collapsed;
                    }));
                    theCaption.Dispatcher.Invoke(new Action(() =>
                    {
                        theCaption.Visibility = (b) ? Visibility.Visible : Visibility.Collapsed;
                    }));
                }
            }
            else
            {
                UIElement element = null;
                switch (part)
                {
                    case StatusCommunicator_PartIdentifier.Caption:
                        element = theCaption;
                        break;
                    case StatusCommunicator_PartIdentifier.ProgressBar:
                        element = theBar;
                        break;
                    case StatusCommunicator_PartIdentifier.StatusLabel:
                        element = theLabel;
                        break;
                    // CancelButton has no control here, so element stays null and the call
                    // returns.
                    case StatusCommunicator_PartIdentifier.CancelButton:
                        break;
                    default:
                        break;
                }

                if (element == null)
                {
                    return;
                }

                int i;
                string s;
                bool b;

                switch (vid)
                {
                    case StatusCommunicator_ValueIdentifier.Visibility:
                        if (!(value is bool))
                        {
                            return;
                        }
                        b = (bool)value;
                        element.Dispatcher.Invoke(new Action(() =>
                        {
                            element.Visibility = (b) ? Visibility.Visible : Visibility.Collapsed;
                        }));
                        break;
                    case StatusCommunicator_ValueIdentifier.Value:
                        // Both Caption and StatusLabel are Labels. A value that is not a string
                        // becomes null through "as", so the label shows "". For example, the int
                        // overload aimed at StatusLabel clears the label.
                        if (element is System.Windows.Controls.Label)
                        {

                            s = value as String;
                            element.Dispatcher.Invoke(new Action(() =>
                            {
                                (element as System.Windows.Controls.Label).Content = (s ?? "");
                            }));

                        }
                        else if (element is System.Windows.Controls.ProgressBar)
                        {
                            // A value that is not an int sets the bar to 0. For example, the
                            // string "50" gives 0.
                            i = 0;
                            if (value is int)
                            {
                                i = (int)value;
                            }
                            element.Dispatcher.Invoke(new Action(() =>
                            {
                                (element as System.Windows.Controls.ProgressBar).Value = i;
                            }));

                        }
                        break;
                    case StatusCommunicator_ValueIdentifier.MaxValue:
                        // MaxValue, MinValue and Intermediate apply only to the bar. Aimed at a
                        // label, they are ignored.
                        if (!(element is System.Windows.Controls.ProgressBar))
                        {
                            return;
                        }
                        // A value that is not an int sets the limit to 0.
                        i = 0;
                        if (value is int)
                        {
                            i = (int)value;
                        }
                        element.Dispatcher.Invoke(new Action(() =>
                        {
                            (element as System.Windows.Controls.ProgressBar).Maximum = i;
                        }));
                        break;
                    case StatusCommunicator_ValueIdentifier.MinValue:
                        if (!(element is System.Windows.Controls.ProgressBar))
                        {
                            return;
                        }
                        i = 0;
                        if (value is int)
                        {
                            i = (int)value;
                        }
                        element.Dispatcher.Invoke(new Action(() =>
                        {
                            (element as System.Windows.Controls.ProgressBar).Minimum = i;
                        }));
                        break;
                    // Intermediate maps to IsIndeterminate and needs a bool.
                    case StatusCommunicator_ValueIdentifier.Intermediate:
                        if (!(element is System.Windows.Controls.ProgressBar))
                        {
                            return;
                        }
                        if (!(value is bool))
                        {
                            return;
                        }
                        b = (bool)value;
                        element.Dispatcher.Invoke(new Action(() =>
                        {
                            (element as System.Windows.Controls.ProgressBar).IsIndeterminate = b;
                        }));

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// For all or CancelButton, element is null and the method returns null. The switch runs on
        /// the UI thread and writes into the captured result, which is returned after Invoke
        /// finishes.
        /// </summary>
        public object getValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid)
        {
            Control element = part == StatusCommunicator_PartIdentifier.Caption ? theCaption
                : part == StatusCommunicator_PartIdentifier.ProgressBar ? (Control)theBar
                : part == StatusCommunicator_PartIdentifier.StatusLabel ? theLabel : null;
            if (element == null)
            {
                return null;
            }

            object result = null;
            element.Dispatcher.Invoke(new Action(() =>
            {
                ProgressBar bar = element as ProgressBar;
                switch (vid)
                {
                    case StatusCommunicator_ValueIdentifier.Visibility:
                        // This is true only for Visible. Collapsed and Hidden both give false.
                        result = element.Visibility == Visibility.Visible;
                        break;
                    case StatusCommunicator_ValueIdentifier.Value:
                        // Bar values are truncated to int, so 42.7 gives 42. For labels, Content
                        // is returned unchanged. MaxValue, MinValue and Intermediate give null for
                        // labels.
                        result = bar != null ? (object)(int)bar.Value : (element as Label).Content;
                        break;
                    case StatusCommunicator_ValueIdentifier.MaxValue:
                        if (bar != null) result = (int)bar.Maximum;
                        break;
                    case StatusCommunicator_ValueIdentifier.MinValue:
                        if (bar != null) result = (int)bar.Minimum;
                        break;
                    case StatusCommunicator_ValueIdentifier.Intermediate:
                        if (bar != null) result = bar.IsIndeterminate;
                        break;
                }
            }));
            return result;
        }

        /// <summary>
        /// The cast to object picks the private overload. Without it, the call would resolve to
        /// this same method and recurse without end.
        /// </summary>
        public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, bool value)
        {
            setValue(part, vid, (object)value);
        }

        public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, string value)
        {
            setValue(part, vid, (object)value);
        }

        public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, int value)
        {
            setValue(part, vid, (object)value);
        }
    }
}
