// Native <dialog> lifecycle for the Evvivia overlays (EvviviaDialogInterop).
// The browser owns modality and focus; this module reports the user's close
// requests (Escape, a backdrop click) and the actual close back to .NET.

export function showModal(dialog, callback) {
    const onCancel = event => {
        // Escape: the overlay decides (OnClosing may veto), so the browser's own close is stopped.
        event.preventDefault();
        callback.invokeMethodAsync("RequestCloseFromDialog", "Escape");
    };
    const onClick = event => {
        // A click on the dialog element itself, outside its content box, is a backdrop click.
        if (event.target !== dialog) return;
        const box = dialog.getBoundingClientRect();
        const inside = event.clientX >= box.left && event.clientX <= box.right
            && event.clientY >= box.top && event.clientY <= box.bottom;
        if (!inside) callback.invokeMethodAsync("RequestCloseFromDialog", "Backdrop");
    };
    const onClose = () => callback.invokeMethodAsync("CloseFromDialog");

    dialog.addEventListener("cancel", onCancel);
    dialog.addEventListener("click", onClick);
    dialog.addEventListener("close", onClose);
    if (!dialog.open) dialog.showModal();

    return {
        dispose() {
            dialog.removeEventListener("cancel", onCancel);
            dialog.removeEventListener("click", onClick);
            dialog.removeEventListener("close", onClose);
        }
    };
}

export function close(dialog) {
    if (dialog && dialog.open) dialog.close();
}
