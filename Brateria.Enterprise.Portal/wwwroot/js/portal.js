// The portal's own script functions that its pages call through JS interop.

// Saves a stream the server sends (DotNetStreamReference) as a file of the given name: result zips, user lists, exports.
window.downloadFileFromStream = async (fileName, streamReference) => {
    const blob = new Blob([await streamReference.arrayBuffer()]);
    const url = URL.createObjectURL(blob);
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName ?? "";
    link.click();
    link.remove();
    URL.revokeObjectURL(url);
};
