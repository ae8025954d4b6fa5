// Monaco editor host for EvviviaCodeEditor (EvviviaMonacoInterop).
// Monaco itself is not shipped here: it is used when the page has loaded it
// (window.monaco); otherwise isAvailable() is false and the component shows
// its plain fallback.

export function isAvailable() {
    return typeof globalThis.monaco !== "undefined" && !!globalThis.monaco.editor
        && typeof globalThis.monaco.editor.create === "function";
}

export function create(container, config, aria, callback) {
    if (!isAvailable() || !container) return null;
    const monaco = globalThis.monaco;
    const editor = monaco.editor.create(container, Object.assign({}, config.monaco || {}, {
        value: config.value ?? "",
        language: config.language || "plaintext",
        readOnly: config.readOnly === true,
        ariaLabel: aria && aria.labelledBy ? undefined : "Code"
    }));

    const textarea = container.querySelector("textarea");
    if (textarea && aria) {
        if (aria.controlId) textarea.id = aria.controlId;
        if (aria.labelledBy) textarea.setAttribute("aria-labelledby", aria.labelledBy);
        if (aria.describedBy) textarea.setAttribute("aria-describedby", aria.describedBy);
        if (aria.invalid) textarea.setAttribute("aria-invalid", "true");
        if (aria.required) textarea.setAttribute("aria-required", "true");
    }

    let pushing = false;
    const subscriptions = [
        editor.onDidChangeModelContent(() => {
            if (!pushing && config.updateOnInput) callback.invokeMethodAsync("OnEditorInput", editor.getValue());
        }),
        editor.onDidBlurEditorText(() => callback.invokeMethodAsync("OnEditorCommit", editor.getValue()))
    ];

    return {
        setValue(value) {
            if (editor.getValue() === (value ?? "")) return;
            pushing = true;
            try { editor.setValue(value ?? ""); } finally { pushing = false; }
        },
        setLanguage(language) {
            monaco.editor.setModelLanguage(editor.getModel(), language || "plaintext");
        },
        setReadOnly(readOnly) {
            editor.updateOptions({ readOnly: readOnly === true });
        },
        dispose() {
            subscriptions.forEach(s => s.dispose());
            editor.dispose();
        }
    };
}
