/*
 * Copies the visible texts of WPF windows and user controls, or WinForms forms, into a
 * LocalizationStorage, and writes stored texts back onto the controls. The Derive methods walk the
 * control tree, give each handled control a dotted key built from type names, control names and
 * counters, and record its text. The Localize methods walk the same tree again and replace the
 * text for every key the storage holds. Around each walk, every public method marked with
 * BeforLocalizationAttribute is called with the storage. The storage's LocalizationProcess flag is
 * false during derivation and true during application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LocalizeMe
{
    /// <summary>
    /// Keys only match between a Derive call and a later Localize call when both walks meet the
    /// same controls in the same order. Each walk builds its keys with the same name generator and
    /// a new counter dictionary, so adding, removing or reordering unnamed controls between the two
    /// calls shifts the keys of later siblings.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// This function determins the local storage of a window-objekt with using the reflection-system.
        /// </summary>
        /// <param name="window">The window which should be converted to it's storage</param>
        /// <returns>The dynamicly converted storage</returns>
        public static LocalizationStorage DeriveLocStorage(Window window)
        {
            // Starts empty on every call, so the counters that number unnamed controls restart at
            // zero, exactly as they do in Localize.
            Dictionary<String, short> Names = new Dictionary<string, short>();
            // The storage takes the runtime type name, so a window of a subclass called MainWindow
            // yields a storage named MainWindow.
            LocalizationStorage ret = new LocalizationStorage(window.GetType().Name);
            // The walk starts with an empty prefix, so the window's own key is its type name
            // followed by a dot; the walk's bool result is not used.
            LocWindowClassCore(ret, window, "", Names);
            // Set after the tree walk and before the hooks run, so a hook can read the flag to
            // tell derivation (false) from application (Localize sets true).
            ret.LocalizationProcess = false;
            // Type.GetMethods returns only public methods, including inherited ones, and in no
            // defined order, so hooks must not depend on running in a set sequence.
            foreach (System.Reflection.MethodInfo currentMethod in window.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                // Scans every attribute of the method; finding BeforLocalizationAttribute anywhere
                // in the list marks the method as a hook.
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    // Invokes the hook with the storage as its only argument. The method must take
                    // exactly one parameter that accepts a LocalizationStorage, otherwise
                    // reflection throws; an exception inside the hook reaches the caller wrapped
                    // in a TargetInvocationException.
                    currentMethod.Invoke(window, new object[] { ret });
                }
            }
            return ret;
        }
        /// <summary>
        /// Same steps as the window variant. The walk enters through the UserControl branch, which
        /// adds the control's type name to the key path but records no text of its own.
        /// </summary>
        public static LocalizationStorage DeriveLocStorage(UserControl control)
        {
            Dictionary<String, short> Names = new Dictionary<string, short>();
            LocalizationStorage ret = new LocalizationStorage(control.GetType().Name);
            LocWindowClassCore(ret, control, "", Names);
            ret.LocalizationProcess = false;
            foreach (System.Reflection.MethodInfo currentMethod in control.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(control, new object[] { ret });
                }
            }
            return ret;
        }
        /// <summary>
        /// WinForms variant of the same steps: the walk records the form's Text under its type name
        /// and then descends into its controls.
        /// </summary>
        public static LocalizationStorage DeriveLocStorageFromWindow(System.Windows.Forms.Form form)
        {
            Dictionary<String, short> Names = new Dictionary<string, short>();
            LocalizationStorage ret = new LocalizationStorage(form.GetType().Name);
            LocWindowClassCoreForms(ret, form, "", Names);
            ret.LocalizationProcess = false;
            foreach (System.Reflection.MethodInfo currentMethod in form.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(form, new object[] { ret });
                }
            }
            return ret;
        }
        /// <summary>
        /// Fills a storage only through the marked hooks: there is no control walk and no counter
        /// dictionary, and LocalizationProcess is not set here, so it keeps whatever value the
        /// storage starts with.
        /// </summary>
        public static LocalizationStorage DeriveLocStorageFromClass(object aClass)
        {
            System.Reflection.MethodInfo[] methods = aClass.GetType().GetMethods();
            LocalizationStorage ret = new LocalizationStorage(aClass.GetType().Name);
            foreach (System.Reflection.MethodInfo currentMethod in methods)
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(aClass, new object[] { ret });
                }
            }
            return ret;
        }


        /// <summary>
        /// Applies a storage to a window. The hooks run before any text is replaced, so they see
        /// the controls as they are and can change the storage first. The result comes from the
        /// recursion that follows the window's content chain: it is false when that chain ends at
        /// null or at an unhandled element type, and true when it reaches a handled panel, menu or
        /// leaf.
        /// </summary>
        public static bool Localize(LocalizationStorage storage, Window window)
        {
            Dictionary<String, short> Names = new Dictionary<string, short>();
            // Set before the hooks run, so they can tell application from derivation.
            storage.LocalizationProcess = true;

            foreach (System.Reflection.MethodInfo currentMethod in window.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(window, new object[] { storage });
                }
            }
            // Uses a new counter dictionary, so unnamed controls are numbered exactly as
            // DeriveLocStorage numbered them.
            return ReLocWindowClassCore(storage, window, "", Names);
        }

        /// <summary>
        /// User control variant of Localize; the control's type name opens every key, matching the
        /// keys DeriveLocStorage built for the same control.
        /// </summary>
        public static bool Localize(LocalizationStorage storage, UserControl control)
        {
            Dictionary<String, short> Names = new Dictionary<string, short>();
            storage.LocalizationProcess = true;

            foreach (System.Reflection.MethodInfo currentMethod in control.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(control, new object[] { storage });
                }
            }
            return ReLocWindowClassCore(storage, control, "", Names);
        }

        /// <summary>
        /// WinForms variant. Here the result is the AND over the whole walked tree, so a single
        /// unhandled control directly on the form or inside a GroupBox, such as a TextBox, makes it
        /// false even when every text was applied.
        /// </summary>
        public static bool LocalizeForm(LocalizationStorage storage, System.Windows.Forms.Form form)
        {
            Dictionary<String, short> Names = new Dictionary<string, short>();
            storage.LocalizationProcess = true;

            foreach (System.Reflection.MethodInfo currentMethod in form.GetType().GetMethods())
            {
                bool FoundAttribute = false;
                foreach (System.Attribute atr in System.Reflection.CustomAttributeExtensions.GetCustomAttributes(currentMethod))
                {
                    if (atr is BeforLocalizationAttribute)
                        FoundAttribute = true;
                }
                if (FoundAttribute)
                {
                    currentMethod.Invoke(form, new object[] { storage });
                }
            }
            return ReLocWindowClassCoreForms(storage, form, "", Names);
        }

        #region statics
        /// <summary>
        /// Builds the key segment for one WinForms control. An unnamed control gets the parent path
        /// plus its type name, plus a counter suffix from its second occurrence under the same
        /// path. With ClassPath "Form1." the first unnamed Label gets "Form1.Label." (counter
        /// stored 0), the second gets "Form1.Label1." (index 0, stored 1), and the third gets
        /// "Form1.Label2.".
        /// </summary>
        private static string GenWindowNameExForms(Dictionary<string, short> Names, System.Windows.Forms.Control control, string ClassPath)
        {
            // A non-empty Name becomes the whole key and the parent path is dropped. Two controls
            // with the same Name under different parents therefore share a key, and the children
            // of a named container get keys that start with that name. No counter entry is touched
            // in this case.
            if ((control.Name ?? "") != "")
                return control.Name + ".";
            ClassPath += control.GetType().Name;
            // -1 marks the first occurrence of this path, which gets no numeric suffix.
            short index = -1;
            if (Names.ContainsKey(ClassPath))
            {
                index = Names[ClassPath];
                // Stores the number for the next occurrence; the counter is a short, so the cast
                // wraps after short.MaxValue under the default unchecked arithmetic.
                Names[ClassPath] = (short)(index + 1);
            }
            else
                Names.Add(ClassPath, 0);
            if (index > -1)
                ClassPath += (index + 1).ToString();
            return ClassPath + ".";
        }
        /// <summary>
        /// WPF counterpart of the WinForms key builder, with the same naming and counting rules,
        /// applied to any FrameworkElement.
        /// </summary>
        private static string GenWindowNameEx(Dictionary<string, short> Names, FrameworkElement element, String ClassPath)
        {
            if ((element.Name ?? "") != "")
                return element.Name + ".";
            ClassPath += element.GetType().Name;
            short index = -1;
            if (Names.ContainsKey(ClassPath))
            {
                index = Names[ClassPath];
                Names[ClassPath] = (short)(index + 1);
            }
            else
                Names.Add(ClassPath, 0);
            if (index > -1)
                ClassPath += (index + 1).ToString();
            return ClassPath + ".";
        }
        /// <summary>
        /// Records WinForms texts. Only Form and GroupBox are descended into; Label, Button and
        /// CheckBox are leaves. Any other control, such as a Panel, is neither recorded nor
        /// descended into, so texts inside it are skipped.
        /// </summary>
        private static bool LocWindowClassCoreForms(LocalizationStorage ret, System.Windows.Forms.Control element, String ClassPath, Dictionary<string, short> Names)
        {
            if (element is System.Windows.Forms.Form)
            {
                // The form uses its type name, not its Name, so the keys match any instance of the
                // same form class, e.g. "Form1.".
                ClassPath += element.GetType().Name + ".";
                ret.AddLocalString(ClassPath, (element as System.Windows.Forms.Form).Text);
                foreach (System.Windows.Forms.Control currentElement in (element as System.Windows.Forms.Form).Controls)
                {
                    LocWindowClassCoreForms(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Forms.GroupBox)
            {
                // The GroupBox's own key becomes the prefix for its children, e.g.
                // "Form1.GroupBox.Label.".
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                ret.AddLocalString(ClassPath, (element as System.Windows.Forms.GroupBox).Text);
                foreach (System.Windows.Forms.Control currentElement in (element as System.Windows.Forms.GroupBox).Controls)
                {
                    LocWindowClassCoreForms(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Forms.Label)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                ret.AddLocalString(ClassPath, (element as System.Windows.Forms.Label).Text);
            }
            else if (element is System.Windows.Forms.Button)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                ret.AddLocalString(ClassPath, (element as System.Windows.Forms.Button).Text);
            }
            else if (element is System.Windows.Forms.CheckBox)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                ret.AddLocalString(ClassPath, (element as System.Windows.Forms.CheckBox).Text);
            }
            // Every branch reaches this line, so the method always returns false and callers
            // ignore the result.
            return false;
        }
        /// <summary>
        /// Mirror of the WinForms recording walk: it must visit the same control types in the same
        /// order and call the key builder just as often, or the counters drift and texts land on
        /// the wrong controls. A text is replaced only when its key exists in the storage.
        /// </summary>
        private static bool ReLocWindowClassCoreForms(LocalizationStorage store, System.Windows.Forms.Control element, String ClassPath, Dictionary<string, short> Names)
        {
            if (element is System.Windows.Forms.Form)
            {
                ClassPath += element.GetType().Name + ".";
                if (store.HasLocalString(ClassPath))
                {
                    (element as System.Windows.Forms.Form).Text = store.GetLocalString(ClassPath);
                }
                bool ret = true;
                foreach (System.Windows.Forms.Control currentElement in element.Controls)
                {
                    // ANDs the results of the children, so one false anywhere below makes this
                    // container report false.
                    ret &= ReLocWindowClassCoreForms(store, currentElement, ClassPath, Names);
                }
                return ret;
            }
            else if (element is System.Windows.Forms.GroupBox)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                if (store.HasLocalString(ClassPath))
                {
                    (element as System.Windows.Forms.GroupBox).Text = store.GetLocalString(ClassPath);
                }
                bool ret = true;
                foreach (System.Windows.Forms.Control currentElement in element.Controls)
                {
                    ret &= ReLocWindowClassCoreForms(store, currentElement, ClassPath, Names);
                }
                return ret;
            }
            else if (element is System.Windows.Forms.Label)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                if (store.HasLocalString(ClassPath))
                {
                    (element as System.Windows.Forms.Label).Text = store.GetLocalString(ClassPath);
                }
                // A handled leaf reports true whether or not a stored text was found.
                return true;
            }
            else if (element is System.Windows.Forms.Button)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                if (store.HasLocalString(ClassPath))
                {
                    (element as System.Windows.Forms.Button).Text = store.GetLocalString(ClassPath);
                }
                return true;
            }
            else if (element is System.Windows.Forms.CheckBox)
            {
                ClassPath = GenWindowNameExForms(Names, element, ClassPath);
                if (store.HasLocalString(ClassPath))
                {
                    (element as System.Windows.Forms.CheckBox).Text = store.GetLocalString(ClassPath);
                }
                return true;
            }

            // Reached only for control types that have no branch; the false result spreads upward
            // through the &= in the enclosing Form or GroupBox.
            return false;
        }

        /// <summary>
        /// Records WPF texts. Content controls such as Window, UserControl, GroupBox and TabItem
        /// are followed through Content; panels through Children; TabControl, Menu and MenuItem
        /// through those Items that are UIElements. Labels, CheckBoxes, RadioButtons, Buttons and
        /// DataGrid columns are leaves. Any other type, such as a Border, ends the walk at that
        /// point.
        /// </summary>
        private static bool LocWindowClassCore(LocalizationStorage ret, object element, string ClassPath, Dictionary<string, short> Names)
        {
            if (element is System.Windows.Window)
            {
                // Like the WinForms form, the window is keyed by its type name and its Title is
                // stored under that key.
                ClassPath += element.GetType().Name + ".";
                ret.AddLocalString(ClassPath, (element as System.Windows.Window).Title);
                return LocWindowClassCore(ret, (element as System.Windows.Window).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.UserControl)
            {
                // Adds a path segment only; a user control has no title to record.
                ClassPath += element.GetType().Name + ".";
                return LocWindowClassCore(ret, (element as System.Windows.Controls.UserControl).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.GroupBox)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.GroupBox, ClassPath);
                // A header that is not a string is passed on as null because of the as cast.
                ret.AddLocalString(ClassPath, (element as System.Windows.Controls.GroupBox).Header as String);
                return LocWindowClassCore(ret, (element as System.Windows.Controls.GroupBox).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.Grid)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Grid, ClassPath);
                bool ret1 = true;
                // Each child of the panel is walked with the panel's key as its prefix; the
                // collected ret1 values are not returned.
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Grid).Children)
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.DockPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.DockPanel, ClassPath);
                bool ret1 = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.DockPanel).Children)
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.StackPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.StackPanel, ClassPath);
                bool ret1 = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.StackPanel).Children)
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.TabControl)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.TabControl, ClassPath);
                bool ret1 = true;
                // OfType skips items that are not UIElements, such as data objects bound through
                // ItemsSource, so those items get neither keys nor counter entries.
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.TabControl).Items.OfType<System.Windows.UIElement>())
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.TabItem)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.TabItem, ClassPath);
                ret.AddLocalString(ClassPath, (element as System.Windows.Controls.TabItem).Header as String);
                return LocWindowClassCore(ret, (element as System.Windows.Controls.TabItem).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.Menu)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Menu, ClassPath);
                bool ret1 = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Menu).Items.OfType<System.Windows.UIElement>())
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.MenuItem)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.MenuItem, ClassPath);
                // The menu item records its header and then walks its submenu items under its own
                // key.
                ret.AddLocalString(ClassPath, (element as System.Windows.Controls.MenuItem).Header as String);
                bool ret1 = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.MenuItem).Items.OfType<System.Windows.UIElement>())
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.Primitives.ToolBarPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Primitives.ToolBarPanel, ClassPath);
                bool ret1 = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Primitives.ToolBarPanel).Children)
                {
                    ret1 &= LocWindowClassCore(ret, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.Label)
            {
                // The key is generated even when the content is not a string, so the counter
                // advances the same way it does in the apply walk.
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Label, ClassPath);
                // Only string content is recorded; content such as an image or a panel is left out
                // and is not walked further.
                if ((element as System.Windows.Controls.Label).Content is String)
                    ret.AddLocalString(ClassPath, (element as System.Windows.Controls.Label).Content as String);
            }
            else if (element is System.Windows.Controls.CheckBox)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.CheckBox, ClassPath);
                if ((element as System.Windows.Controls.CheckBox).Content is String)
                    ret.AddLocalString(ClassPath, (element as System.Windows.Controls.CheckBox).Content as String);
            }
            else if (element is System.Windows.Controls.RadioButton)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.RadioButton, ClassPath);
                if ((element as System.Windows.Controls.RadioButton).Content is String)
                    ret.AddLocalString(ClassPath, (element as System.Windows.Controls.RadioButton).Content as String);
            }
            else if (element is System.Windows.Controls.Button)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Button, ClassPath);
                if ((element as System.Windows.Controls.Button).Content is String)
                    ret.AddLocalString(ClassPath, (element as System.Windows.Controls.Button).Content as String);
            }
            else if (element is System.Windows.Controls.DataGrid)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.DataGrid, ClassPath);
                // Columns are keyed by their position rather than by the key builder. With
                // ClassPath "MainWindow.Grid.DataGrid." the third column is
                // "MainWindow.Grid.DataGrid.2". The index advances even for columns without a
                // string header, so later columns keep their positions.
                int cnt = -1;
                foreach (System.Windows.Controls.DataGridColumn currentElement in (element as System.Windows.Controls.DataGrid).Columns)
                {
                    cnt++;
                    if (currentElement.Header != null && currentElement.Header is String)
                        ret.AddLocalString(ClassPath + (cnt).ToString(), currentElement.Header as String);
                }
            }
            // Every branch ends in false, including the ones that return a recursive call, so the
            // method never reports success.
            return false;
        }
        /// <summary>
        /// Mirror of the WPF recording walk, with the same branches in the same order, so the keys
        /// and counters match. Unhandled types return false. Panel, menu and leaf branches fall
        /// through to true whatever their children report, so only the Content chains of Window,
        /// UserControl, GroupBox and TabItem pass a child's result upward.
        /// </summary>
        private static bool ReLocWindowClassCore(LocalizationStorage store, object element, String ClassPath, Dictionary<string, short> Names)
        {
            if (element is System.Windows.Window)
            {
                ClassPath += element.GetType().Name + ".";
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Window).Title = store.GetLocalString(ClassPath);
                // The window's result is whatever its content yields; null content is no handled
                // type and gives false.
                return ReLocWindowClassCore(store, (element as System.Windows.Window).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.UserControl)
            {
                ClassPath += element.GetType().Name + ".";
                return ReLocWindowClassCore(store, (element as System.Windows.Controls.UserControl).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.GroupBox)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.GroupBox, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.GroupBox).Header = store.GetLocalString(ClassPath);
                return ReLocWindowClassCore(store, (element as System.Windows.Controls.GroupBox).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.Grid)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Grid, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Grid).Children)
                {
                    // The children's results are collected but not used; the branch ends at the
                    // final return true.
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.DockPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.DockPanel, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.DockPanel).Children)
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.StackPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.StackPanel, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.StackPanel).Children)
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.TabControl)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.TabControl, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.TabControl).Items.OfType<System.Windows.UIElement>())
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.TabItem)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.TabItem, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.TabItem).Header = store.GetLocalString(ClassPath);
                return ReLocWindowClassCore(store, (element as System.Windows.Controls.TabItem).Content, ClassPath, Names);
            }
            else if (element is System.Windows.Controls.Menu)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Menu, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Menu).Items.OfType<System.Windows.UIElement>())
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.MenuItem)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.MenuItem, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.MenuItem).Header = store.GetLocalString(ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.MenuItem).Items.OfType<System.Windows.UIElement>())
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.Primitives.ToolBarPanel)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Primitives.ToolBarPanel, ClassPath);
                bool ret = true;
                foreach (System.Windows.UIElement currentElement in (element as System.Windows.Controls.Primitives.ToolBarPanel).Children)
                {
                    ret &= ReLocWindowClassCore(store, currentElement, ClassPath, Names);
                }
            }
            else if (element is System.Windows.Controls.Label)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Label, ClassPath);
                // The recording walk stores a key only for string content, so non-string content
                // is replaced only if a hook or a named control with the same key put a string
                // under it.
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.Label).Content = store.GetLocalString(ClassPath);
            }
            else if (element is System.Windows.Controls.CheckBox)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.CheckBox, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.CheckBox).Content = store.GetLocalString(ClassPath);
            }
            else if (element is System.Windows.Controls.RadioButton)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.RadioButton, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.RadioButton).Content = store.GetLocalString(ClassPath);
            }
            else if (element is System.Windows.Controls.Button)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.Button, ClassPath);
                if (store.HasLocalString(ClassPath))
                    (element as System.Windows.Controls.Button).Content = store.GetLocalString(ClassPath);
            }
            else if (element is System.Windows.Controls.DataGrid)
            {
                ClassPath = GenWindowNameEx(Names, element as System.Windows.Controls.DataGrid, ClassPath);
                int cnt = -1;
                foreach (System.Windows.Controls.DataGridColumn currentElement in (element as System.Windows.Controls.DataGrid).Columns)
                {
                    cnt++;
                    // Uses the same position index as the recording walk, so a column header is
                    // replaced only when the column sits at the same position as when the storage
                    // was derived.
                    if (store.HasLocalString(ClassPath + (cnt).ToString()))
                        currentElement.Header = store.GetLocalString(ClassPath + (cnt).ToString());
                }
            }
            else return false;

            // Reached by every handled branch that does not return early, so containers report
            // success regardless of their children.
            return true;
        }
        #endregion
    }
}
