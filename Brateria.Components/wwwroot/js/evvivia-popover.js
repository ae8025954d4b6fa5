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
    // The panel is a manual popover: shown here, in the top layer, so it is placed in the viewport's
    // coordinates, under its anchor, or above it when there is no room below, and again whenever the anchor's
    // size changes (a multi-select grows a line with each tag).
    const place = () => {
        if (!anchor || !panel) return;
        const box = anchor.getBoundingClientRect();
        const below = window.innerHeight - box.bottom;
        panel.style.position = "fixed";
        panel.style.margin = "0";
        panel.style.left = box.left + "px";
        panel.style.right = "auto";
        panel.style.minWidth = box.width + "px";
        if (below < panel.offsetHeight && box.top > below) {
            panel.style.top = "auto";
            panel.style.bottom = (window.innerHeight - box.top) + "px";
        } else {
            panel.style.top = box.bottom + "px";
            panel.style.bottom = "auto";
        }
    };
    // A press on the panel keeps the focus on the control, whose keys (Escape, the arrows, typing) go on working.
    const keepFocus = event => event.preventDefault();
    if (panel && panel.showPopover && !panel.matches(":popover-open")) panel.showPopover();
    place();
    panel?.addEventListener("mousedown", keepFocus);
    window.addEventListener("resize", place);
    window.addEventListener("scroll", place, true);
    const resized = anchor && window.ResizeObserver ? new ResizeObserver(place) : null;
    resized?.observe(anchor);
    return {
        dispose() {
            panel?.removeEventListener("mousedown", keepFocus);
            window.removeEventListener("resize", place);
            window.removeEventListener("scroll", place, true);
            resized?.disconnect();
            if (panel && panel.hidePopover && panel.isConnected && panel.matches(":popover-open")) panel.hidePopover();
        }
    };
}

export function scrollOptionIntoView(panel, optionId) {
    const option = panel && optionId ? panel.querySelector("#" + CSS.escape(optionId)) : null;
    if (option) option.scrollIntoView({ block: "nearest" });
}
