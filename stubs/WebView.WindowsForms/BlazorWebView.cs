// Stand-in for Microsoft.AspNetCore.Components.WebView.WindowsForms (not served by the registry
// here). It carries only the members Form1 and Startup use, so the Windows program builds. It
// hosts a real WebView2 control and raises BlazorWebViewInitialized once that control is ready,
// but it does not rebuild the Blazor-to-WebView bridge: on Windows, swap this project for the
// real package.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.WinForms;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms
{

/// <summary>A root component and the CSS selector of the element it renders into.</summary>
public sealed record RootComponent(string Selector, Type ComponentType);

/// <summary>The root components the web view renders.</summary>
public sealed class RootComponentsCollection : List<RootComponent>
{
    public void Add<TComponent>(string selector) where TComponent : IComponent
        => Add(new RootComponent(selector, typeof(TComponent)));
}

/// <summary>Arguments of <see cref="BlazorWebView.BlazorWebViewInitialized"/>.</summary>
public sealed class BlazorWebViewInitializedEventArgs : EventArgs
{
    public BlazorWebViewInitializedEventArgs(WebView2 webView) => WebView = webView;

    /// <summary>The WebView2 control, with its CoreWebView2 ready.</summary>
    public WebView2 WebView { get; }
}

/// <summary>Windows Forms control that shows the host page in a WebView2.</summary>
public class BlazorWebView : ContainerControl
{
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };

    public BlazorWebView()
    {
        Controls.Add(_webView);
    }

    /// <summary>Path of the host page, relative to the application folder.</summary>
    public string? HostPage { get; set; }

    /// <summary>The path the web view opens first.</summary>
    public string StartPath { get; set; } = "/";

    /// <summary>The services the root components are resolved from.</summary>
    public IServiceProvider Services { get; set; } = null!;

    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Raised once the WebView2 control is initialized.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    protected override async void OnCreateControl()
    {
        base.OnCreateControl();
        await _webView.EnsureCoreWebView2Async();
        BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs(_webView));
        if (HostPage != null)
        {
            _webView.Source = new Uri(Path.Combine(AppContext.BaseDirectory, HostPage));
        }
    }
}

}

namespace Microsoft.Extensions.DependencyInjection
{
/// <summary>Service registration for the web view.</summary>
public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
}
