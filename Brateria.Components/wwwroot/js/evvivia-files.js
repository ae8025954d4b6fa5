// File selection for EvviviaFilePicker and EvviviaFileDrop (EvviviaFilesInterop).
// The File objects stay in the browser, keyed by a handle, until released.

const files = new Map();
const drops = new WeakMap();
let next = 0;

function register(list, maxFiles) {
    const all = Array.from(list || []);
    const cap = typeof maxFiles === "number" && maxFiles >= 0 ? maxFiles : all.length;
    const taken = all.slice(0, cap);
    const descriptors = taken.map(file => {
        const handle = "evvivia-file-" + (++next);
        files.set(handle, file);
        return { handle, name: file.name, size: file.size, contentType: file.type || "" };
    });
    return { files: descriptors, truncated: all.length > taken.length };
}

function hasFiles(event) {
    return !!event.dataTransfer && Array.from(event.dataTransfer.types || []).includes("Files");
}

export function registerFromInput(input, maxFiles) {
    if (!input || !input.files || input.files.length === 0) return null;
    const result = register(input.files, maxFiles);
    // Cleared so choosing the same file again raises change again.
    input.value = "";
    return result;
}

export function release(handles) {
    for (const handle of handles || []) files.delete(handle);
}

export function attachDrop(element, callback, options) {
    if (!element) return false;
    detachDrop(element);
    let depth = 0;
    const state = (over, rejected, count) => callback.invokeMethodAsync("OnDragState", over, rejected, count);
    const onEnter = event => {
        event.preventDefault();
        depth++;
        const count = event.dataTransfer ? event.dataTransfer.items.length : 0;
        if (depth === 1) state(true, !hasFiles(event), count);
    };
    const onOver = event => {
        event.preventDefault();
        if (event.dataTransfer) event.dataTransfer.dropEffect = hasFiles(event) ? "copy" : "none";
    };
    const onLeave = () => {
        depth = Math.max(0, depth - 1);
        if (depth === 0) state(false, false, 0);
    };
    const onDrop = event => {
        event.preventDefault();
        depth = 0;
        state(false, false, 0);
        if (!hasFiles(event)) return;
        const result = register(event.dataTransfer.files, options ? options.maxFiles : null);
        callback.invokeMethodAsync("OnDropped", result.files, result.truncated);
    };
    element.addEventListener("dragenter", onEnter);
    element.addEventListener("dragover", onOver);
    element.addEventListener("dragleave", onLeave);
    element.addEventListener("drop", onDrop);
    drops.set(element, { onEnter, onOver, onLeave, onDrop });
    return true;
}

export function detachDrop(element) {
    const handlers = element ? drops.get(element) : null;
    if (!handlers) return;
    element.removeEventListener("dragenter", handlers.onEnter);
    element.removeEventListener("dragover", handlers.onOver);
    element.removeEventListener("dragleave", handlers.onLeave);
    element.removeEventListener("drop", handlers.onDrop);
    drops.delete(element);
}

export function openPicker(input) {
    if (input) input.click();
}
