// WinForms' implicit usings bring in System.Windows.Forms.MouseEventArgs; the components mean
// Blazor's.
global using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
