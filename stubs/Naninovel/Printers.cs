// Stand-in for Naninovel's text printers (Naninovel runtime): the printer manager with its reveal
// speed and print events, the UI printer actor and the printed message. A host entry point prints
// a message the way a script's text line would.
using System;
using System.Collections.Generic;
using Naninovel.UI;
using UnityEngine;

namespace Naninovel
{
    /// <summary>A text printer actor.</summary>
    public interface ITextPrinterActor : IActor
    {
    }

    /// <summary>The text printers.</summary>
    public interface ITextPrinterManager
    {
        TextPrintersConfiguration Configuration { get; }
        float BaseRevealSpeed { get; set; }
        event Action<PrintMessageArgs> OnPrintStarted;
        event Action<PrintMessageArgs> OnPrintFinished;
        bool ActorExists(string id);
        ITextPrinterActor GetActor(string id);
        void CollectActors(ICollection<ITextPrinterActor> into);
    }

    /// <summary>Who said a message.</summary>
    public class MessageAuthor
    {
        public MessageAuthor(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>A printed message; Author is null for narration.</summary>
    public class PrintedMessage
    {
        public PrintedMessage(string authorId, string text)
        {
            Author = string.IsNullOrEmpty(authorId) ? null : new MessageAuthor(authorId);
            Text = text;
        }

        public MessageAuthor Author { get; }
        public string Text { get; }
    }

    /// <summary>Arguments of the print events.</summary>
    public class PrintMessageArgs
    {
        public PrintMessageArgs(PrintedMessage message)
        {
            Message = message;
        }

        public PrintedMessage Message { get; }
    }

    /// <summary>A printer shown by a <see cref="UITextPrinterPanel"/>; visible while its panel is active.</summary>
    public class UITextPrinter : Actor, ITextPrinterActor
    {
        public UITextPrinter(string id, UITextPrinterPanel panel) : base(id)
        {
            PrinterPanel = panel;
        }

        public UITextPrinterPanel PrinterPanel { get; }

        public override bool Visible
        {
            get { return PrinterPanel != null && PrinterPanel.gameObject.activeSelf; }
            set { if (PrinterPanel != null) PrinterPanel.gameObject.SetActive(value); }
        }
    }

    /// <summary>The text printer manager service.</summary>
    public class TextPrinterManager : ActorManager<ITextPrinterActor>, ITextPrinterManager
    {
        public TextPrinterManager(TextPrintersConfiguration configuration)
        {
            Configuration = configuration;
            BaseRevealSpeed = configuration.DefaultBaseRevealSpeed;
        }

        public TextPrintersConfiguration Configuration { get; }

        /// <summary>0..1; 1 reveals a message at once, lower values reveal it character by character.</summary>
        public float BaseRevealSpeed { get; set; }

        public event Action<PrintMessageArgs> OnPrintStarted;
        public event Action<PrintMessageArgs> OnPrintFinished;

        // Host entry point: prints a message on the default printer, as a script's text line
        // would: the printer shows, OnPrintStarted fires, the text is revealed over frames at
        // BaseRevealSpeed, then OnPrintFinished fires. authorId null or "" = narration.
        public async Awaitable Print(string authorId, string text)
        {
            var printer = GetActor(Configuration.DefaultPrinterId) as UITextPrinter;
            var panel = printer?.PrinterPanel;
            if (panel == null) return;
            var args = new PrintMessageArgs(new PrintedMessage(authorId, text));
            printer.Visible = true;
            panel.SetMessage(authorId, text);
            panel.RevealProgress = 0f;
            OnPrintStarted?.Invoke(args);
            while (panel != null && panel.RevealProgress < 1f)
            {
                // Seconds per character: 0.1 at speed 0, none at speed 1.
                float secondsPerChar = (1f - Mathf.Clamp01(BaseRevealSpeed)) * 0.1f;
                if (secondsPerChar <= 0f) panel.RevealProgress = 1f;
                else panel.RevealProgress += Time.unscaledDeltaTime / (secondsPerChar * Math.Max(1, text?.Length ?? 0));
                if (panel.RevealProgress < 1f) await Async.NextFrame();
            }
            OnPrintFinished?.Invoke(args);
        }

        internal void Reset()
        {
            var actors = new List<ITextPrinterActor>();
            CollectActors(actors);
            foreach (var printer in actors)
            {
                if (printer is UITextPrinter ui && ui.PrinterPanel != null) ui.PrinterPanel.SetMessage(null, "");
                printer.Visible = false;
            }
        }
    }
}
