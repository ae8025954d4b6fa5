// Popover behaviour for the listbox hosts and the user menu (EvviviaPopoverInterop).

export function attachOutsideClose(container, callback) {
    const onPointer = event => {
        if (container && !container.contains(event.target)) callback.invokeMethodAsync("CloseFromOutside");
    };
    document.addEventListener("pointerdown", onPointer, true);
    return {
        dispose() {
            document.removeEventListener("pointerdown", onPointer, true);
        }
    };
}

export function openPanel(anchor, panel) {
    // The panel opens under its anchor, or above it when there is no room below.
    const place = () => {
        if (!anchor || !panel) return;
        const box = anchor.getBoundingClientRect();
        const below = window.innerHeight - box.bottom;
        panel.style.minWidth = box.width + "px";
        if (below < panel.offsetHeight && box.top > below) {
            panel.style.top = "auto";
            panel.style.bottom = "100%";
        } else {
            panel.style.top = "100%";
            panel.style.bottom = "auto";
        }
    };
    place();
    window.addEventListener("resize", place);
    window.addEventListener("scroll", place, true);
    return {
        dispose() {
            window.removeEventListener("resize", place);
            window.removeEventListener("scroll", place, true);
        }
    };
}

export function scrollOptionIntoView(panel, optionId) {
    const option = panel && optionId ? panel.querySelector("#" + CSS.escape(optionId)) : null;
    if (option) option.scrollIntoView({ block: "nearest" });
}
