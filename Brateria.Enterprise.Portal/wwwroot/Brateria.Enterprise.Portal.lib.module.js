// Loaded by Blazor when the portal starts (a JavaScript initializer): the global functions that the monitor log and
// inventory query pages call through JS interop.

// The CSV export of an inventory query: the browser downloads the file the export address returns.
window.downloadInventoryQuery = url => {
    const link = document.createElement("a");
    link.href = url;
    link.click();
    link.remove();
};

// Keeps the end of the live log in view.
window.scrollToBottom = element => {
    if (element) {
        element.scrollTop = element.scrollHeight;
    }
};
