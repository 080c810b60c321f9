/*
 * Renders the reconnection UI: a module script element whose source is resolved through the
 * component's asset map, followed by a fixed dialog written as raw markup. The dialog holds a
 * paragraph or button for each connection state, each tagged with a visibility class: first
 * attempt, repeated attempt, failure, pause or failed resume. The component has no parameters or
 * state, so its output is the same on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Radar.App.Components.Layout;

public class ReconnectModal : ComponentBase
{
    /// <summary>
    /// Static markup carrying the same scope attribute as the script element. The span for seconds
    /// to the next attempt is rendered empty.
    /// </summary>
    private const string DialogMarkup =
        "<dialog id=\"components-reconnect-modal\" data-nosnippet b-6cz0ylu5of>" +
        "<div class=\"components-reconnect-container\" b-6cz0ylu5of>" +
        "<div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-6cz0ylu5of><div b-6cz0ylu5of></div>\r\n            <div b-6cz0ylu5of></div></div>\r\n" +
        "        <p class=\"components-reconnect-first-attempt-visible\" b-6cz0ylu5of>\r\n            Rejoining the server...\r\n        </p>\r\n" +
        "        <p class=\"components-reconnect-repeated-attempt-visible\" b-6cz0ylu5of>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-6cz0ylu5of></span> seconds.\r\n        </p>\r\n" +
        "        <p class=\"components-reconnect-failed-visible\" b-6cz0ylu5of>\r\n            Failed to rejoin.<br b-6cz0ylu5of>Please retry or reload the page.\r\n        </p>\r\n" +
        "        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-6cz0ylu5of>\r\n            Retry\r\n        </button>\r\n" +
        "        <p class=\"components-pause-visible\" b-6cz0ylu5of>\r\n            The session has been paused by the server.\r\n        </p>\r\n" +
        "        <p class=\"components-resume-failed-visible\" b-6cz0ylu5of>\r\n            Failed to resume the session.<br b-6cz0ylu5of>Please retry or reload the page.\r\n        </p>\r\n" +
        "        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-6cz0ylu5of>\r\n            Resume\r\n        </button></div></dialog>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "script");
        builder.AddAttribute(1, "type", "module");
        // Assets maps the relative path to the URL under which the app serves the script.
        builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
        builder.AddAttribute(3, "b-6cz0ylu5of");
        builder.CloseElement();
        // Adds only line breaks between the script element and the dialog.
        builder.AddMarkupContent(4, "\r\n\r\n");
        builder.AddMarkupContent(5, DialogMarkup);
    }
}
