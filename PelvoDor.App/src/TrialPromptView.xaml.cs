/*
 * Code-behind for the trial prompt that follows its DataContext. When the DataContext is a
 * TrialPromptViewModel, the view listens to its PropertyChanged and FocusWanted events and drops
 * the previous model's handlers. Property changes re-render the terms notice, but only when its
 * text has changed. Focus requests are queued until layout and then land on a control chosen by
 * the current page. Button handlers pass through to the model and do nothing while there is no
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelvoDor.App
{
    /// <summary>Card, languages page and sign-in page of the trial prompt.</summary>
    public partial class TrialPromptView : UserControl
    {
        /// <summary>
        /// Null whenever the DataContext is not a TrialPromptViewModel; every handler uses ?. for
        /// that case.
        /// </summary>
        private TrialPromptViewModel? model;

        public TrialPromptView()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => Attach();
        }

        // Puts focus on the first control of the current page, so Start / Sign in are ready to press.
        public void FocusFirst()
        {
            TrialPromptViewModel? view = model;
            // Stops when there is no model, the prompt is closed, or this control is hidden, since
            // hidden elements cannot take focus.
            if (view is null || !view.IsOpen || !IsVisible)
            {
                return;
            }
            // The SignIn page tries the nested sign-in view first and falls back to its back
            // button. Pitch picks Start when calls are offered, else Sign in.
            bool moved = view.Page switch
            {
                TrialPromptPage.Languages => LanguagesBack.Focus(),
                TrialPromptPage.SignIn => SignIn.FocusFirst() || SignInBack.Focus(),
                _ => (view.OffersTheCalls ? StartButton : SignInButton).Focus(),
            };
            if (!moved)
            {
                // Fallback: the first focusable descendant in tab order.
                MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));
            }
        }

        private void Attach()
        {
            if (model is not null)
            {
                // Unsubscribing keeps an old model from driving this view after a swap.
                model.PropertyChanged -= ModelChanged;
                model.FocusWanted -= FocusLater;
            }
            model = DataContext as TrialPromptViewModel;
            if (model is null)
            {
                return;
            }
            model.PropertyChanged += ModelChanged;
            model.FocusWanted += FocusLater;
            ShowTerms();
        }

        private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
        {
            ShowTerms();
        }

        // Once the page has been laid out.
        private void FocusLater()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(FocusFirst));
        }

        private void ShowTerms()
        {
            if (model is null)
            {
                return;
            }
            string value = model.TermsNotice;
            // Tag caches the last rendered text, so a change such as Page, which leaves
            // TermsNotice alone, skips rebuilding the links.
            if (value == Terms.Tag as string)
            {
                return;
            }
            Terms.Tag = value;
            // Links in the text call model.OpenLink.
            LinkText.Show(Terms, value, model.OpenLink);
        }

        private void Start(object sender, RoutedEventArgs e)
        {
            model?.Start();
        }

        private void ShowSignIn(object sender, RoutedEventArgs e)
        {
            model?.ShowSignIn();
        }

        private void ShowLanguages(object sender, RoutedEventArgs e)
        {
            model?.ShowLanguages();
        }

        private void Back(object sender, RoutedEventArgs e)
        {
            model?.Back();
        }

        private void Leave(object sender, RoutedEventArgs e)
        {
            model?.Leave();
        }
    }
}
