// Stand-in for the OliveTree.Transitions package: the transitions of an element are kept; nothing is animated.
using System.Collections.Generic;
using Xamarin.Forms;

namespace OliveTree.Transitions
{
    public abstract class TransitionBase
    {
    }

    public class OpacityTransition : TransitionBase
    {
    }

    public class TransitionCollection : List<TransitionBase>
    {
    }

    public static class Interaction
    {
        public static readonly BindableProperty TransitionsProperty =
            BindableProperty.CreateAttached("Transitions", typeof(TransitionCollection), typeof(Interaction), null);

        public static TransitionCollection GetTransitions(BindableObject view)
        {
            return (TransitionCollection)view.GetValue(TransitionsProperty);
        }

        public static void SetTransitions(BindableObject view, TransitionCollection value)
        {
            view.SetValue(TransitionsProperty, value);
        }
    }
}
