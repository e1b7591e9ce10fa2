/*
 * Keeps a PasswordBox's Password in step with a bindable attached string in both directions.
 * Typing raises PasswordChanged, and the handler copies Password into BindablePassword while the
 * UpdatePassword flag is raised. A new BindablePassword value is written into Password only when
 * Attach is true and that flag is down. Attach adds or removes the PasswordChanged handler, so
 * echoes between the two properties stop.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bridezo.BankViewUI
{
    public static class PasswordBinder
    {
        #region BindablePassword

        //  Used in XAML; not intended for direct use.
        public static readonly DependencyProperty BindablePasswordProperty =
            DependencyProperty.RegisterAttached("BindablePassword", typeof(string), typeof(PasswordBinder),
              new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBindablePsswrdChng,
                  null, false, System.Windows.Data.UpdateSourceTrigger.Explicit));


        public static string GetBindablePassword(DependencyObject d)
        {
            return (string)d.GetValue(BindablePasswordProperty);
        }

        public static void SetBindablePassword(DependencyObject d, string val)
        {
            d.SetValue(BindablePasswordProperty, val);
        }

        //  changing the Password property of the PasswordBox will cause PasswordChanged event
        //      to fire - to avoid circularity the FLAG
        private static void OnBindablePsswrdChng(DependencyObject dpo, DependencyPropertyChangedEventArgs e)
        {
            // The flag test skips changes that the handler itself made, so the text the user typed
            // is never written back into the box.
            if (dpo is PasswordBox pb && GetAttach(pb) && !GetUpdatePassword(pb))
            {
                // Setting Password raises PasswordChanged, so the handler is removed first to keep
                // this write from coming back as a new BindablePassword value; adding it back also
                // subscribes a box whose Attach was never changed.
                pb.PasswordChanged -= PasswordChangedHandler;
                pb.Password = (string)e.NewValue;
                pb.PasswordChanged += PasswordChangedHandler;
            }
        }
        #endregion

        //  when setting and clearing, toggle this property to
        //      detach and then reattach
        #region Attach
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(bool), typeof(PasswordBinder),
              new PropertyMetadata(true, OnAttachChng));

        public static bool GetAttach(DependencyObject d)
        {
            return (bool)d.GetValue(AttachProperty);
        }
        public static void SetAttach(DependencyObject d, bool val)
        {
            d.SetValue(AttachProperty, val);
        }

        private static void OnAttachChng(DependencyObject dpo, DependencyPropertyChangedEventArgs e)
        {
            // Old true removes the handler and new true adds it, so true to false detaches and
            // false to true reattaches; because Attach defaults to true, this adds nothing until
            // Attach has changed.
            if (dpo is PasswordBox pb)
            {
                // remove/ attach
                if ((bool)e.OldValue)
                {
                    // remove
                    pb.PasswordChanged -= PasswordChangedHandler;
                }

                if ((bool)e.NewValue)
                {
                    // attach
                    pb.PasswordChanged += PasswordChangedHandler;
                }

            }
        }

        #endregion Attach

        #region UpdatePassword
        //    need flag to handle recursive setting of BindablePassword/Password
        public static readonly DependencyProperty UpdatePasswordProperty =
            DependencyProperty.RegisterAttached("UpdatePassword", typeof(bool), typeof(PasswordBinder));

        public static bool GetUpdatePassword(DependencyObject d)
        {
            return (bool)d.GetValue(UpdatePasswordProperty);
        }
        public static void SetUpdatePassword(DependencyObject d, bool val)
        {
            d.SetValue(UpdatePasswordProperty, val);
        }

        private static void PasswordChangedHandler(object sender, RoutedEventArgs args)
        {
            PasswordBox pb = sender as PasswordBox;
            // While the flag is true, OnBindablePsswrdChng leaves Password alone.
            SetUpdatePassword(pb, true);
            SetBindablePassword(pb, pb.Password);
            // Lowering the flag again lets later values from the view model reach the box.
            SetUpdatePassword(pb, false);
        }
        #endregion UpdatePassword

    }
}
