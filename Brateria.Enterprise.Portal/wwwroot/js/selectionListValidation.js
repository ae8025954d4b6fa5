// The selection-list document viewer: loads each page image as it comes into view, keeps the page counter in step
// with scrolling, and hands the keyboard shortcuts to the page (SelectionListDocument).
const viewers = new WeakMap();

export function attach(root, dotnet) {
    const confirmation = () => root.dataset.confirmation;
    const observer = new IntersectionObserver(entries => {
        for (const entry of entries.filter(e => e.isIntersecting)) {
            const page = Number(entry.target.dataset.page);
            dotnet.invokeMethodAsync("LoadViewerPage", page, confirmation());
            dotnet.invokeMethodAsync("ViewerPageChanged", page, confirmation());
        }
    }, { threshold: 0.1 });
    // Typing in a field is no shortcut, except Escape, which closes dialogs.
    const keys = event => {
        if (event.key !== "Escape" && event.target.closest("input, textarea, select, [contenteditable]")) {
            return;
        }
        if (["Escape", "?", "n", "h", "t", "p", "ArrowLeft", "ArrowRight", "Enter"].includes(event.key) || /^[1-9]$/.test(event.key)) {
            dotnet.invokeMethodAsync("SelectionListShortcut", event.key, confirmation());
        }
    };
    document.addEventListener("keydown", keys);
    viewers.set(root, { observer, keys });
    syncViewer(root);
}

// After each render: the pages now in the viewer are watched.
export function syncViewer(root) {
    const viewer = viewers.get(root);
    root.querySelectorAll(".slv-page").forEach(page => viewer?.observer.observe(page));
}

export function goToPage(root, page) {
    root.querySelector(`.slv-page[data-page="${page}"]`)?.scrollIntoView({ block: "start" });
}

export function detach(root) {
    const viewer = viewers.get(root);
    viewer?.observer.disconnect();
    document.removeEventListener("keydown", viewer?.keys);
    viewers.delete(root);
}
