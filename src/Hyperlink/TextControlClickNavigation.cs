/*
 * For the span of a lifetime, shows a hand cursor over a text control. The hand is set when the
 * lifetime starts and an I-beam when it ends. While the lifetime lasts, the hand is set again on
 * every mouse move.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.Interop.WinApi;

namespace JetBrains.Platform.UIInteractive.Ide.Hyperlink;

[SolutionComponent]
public class TextControlClickNavigation
{
    public virtual unsafe void SetHyperlinkCursor([NotNull] Lifetime lifetime, [NotNull] ITextControl textControl)
    {
        if (lifetime == null)
            throw new ArgumentNullException("lifetime");
        if (textControl == null)
            throw new ArgumentNullException("textControl");

        Action<StockCursors, TextControlMouseEventArgs> setCursor = // NOTE: fields used in anonymous methods!
            (cursor, args) =>
            {
                // The bracket calls pass null args, so the args are taken from the current pointer
                // position. They stay null when the pointer is not over the text control, and the
                // cursor is then left unchanged.
                args = args ?? TextControlMouseEventArgs.FromCurrentPositionAndStateIfOverTextControl(textControl);
                // The stock-cursor value is cast to a resource pointer, and LoadCursorW is called
                // with a null module so that it loads the system cursor.
                if (args != null)
                    User32Dll.SetCursor(User32Dll.LoadCursorW(null, (char*) (int) cursor));
            };

        lifetime.AddBracket(
            () => setCursor(StockCursors.Hand, null),
            () => setCursor(StockCursors.IBeam, null)
        );

        // The subscription is advised on the lifetime and so ends with it.
        textControl.Window.MouseMove.Advise(lifetime, args => setCursor(StockCursors.Hand, args));
    }
}
