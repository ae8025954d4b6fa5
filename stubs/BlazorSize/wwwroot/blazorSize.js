// Stand-in for BlazorPro.BlazorSize: the window size, and a resize listener that reports it to .NET.

export function getSize() {
    return { width: window.innerWidth, height: window.innerHeight };
}

export function listen(callback) {
    let timer = null;
    const onResize = () => {
        clearTimeout(timer);
        timer = setTimeout(() => callback.invokeMethodAsync("RaiseOnResized", getSize()), 100);
    };
    window.addEventListener("resize", onResize);
    return {
        dispose() {
            clearTimeout(timer);
            window.removeEventListener("resize", onResize);
        }
    };
}
