// The canvas, focus and scroll functions the batch pages (zone selection, validation, document review) call
// through JS interop. The page image is drawn on the canvas #batchcanvas with its zones and page comments on top;
// a click on a zone selects it (UpdateSelectedZones), and a rectangle drawn with the mouse goes back to .NET as
// HandleZoneSelection in image pixels.
(function () {
    const MouseHandlingMode = { TextSelection: 5 };
    const ZoomingModes = { PageWhole: 3, PageWidth: 4 };
    // The zone colours the view models name (SelectionZone(Z).Color).
    const Colors = { green: '#39DA8A', g: '#39DA8A', r: '#FF5B5C', b: '#5A8DEE', o: '#FDAC41', sr: '#FDAC41', srg: '#39DA8A' };
    const state = { helper: null, canvas: null, image: null, zones: [], comments: [], zoomingMode: ZoomingModes.PageWhole, scale: 1, zoom: 1, drag: null, listeners: [] };

    function listen(target, type, handler) {
        target.addEventListener(type, handler);
        state.listeners.push([target, type, handler]);
    }

    function imagePoint(e) {
        const rect = state.canvas.getBoundingClientRect();
        return { x: (e.clientX - rect.left) / state.scale, y: (e.clientY - rect.top) / state.scale };
    }

    function zoneAt(p) {
        return state.zones.find(z => p.x >= z.x && p.x <= z.x + z.width && p.y >= z.y && p.y <= z.y + z.height);
    }

    function fitCanvas() {
        const canvas = state.canvas;
        if (!canvas) return;
        const container = canvas.parentElement;
        const img = state.image;
        if (!img || !img.naturalWidth) return;
        const byWidth = container.clientWidth / img.naturalWidth;
        const byHeight = container.clientHeight / img.naturalHeight;
        state.scale = (state.zoomingMode === ZoomingModes.PageWidth || !container.clientHeight ? byWidth : Math.min(byWidth, byHeight)) * state.zoom;
        canvas.width = Math.max(1, Math.round(img.naturalWidth * state.scale));
        canvas.height = Math.max(1, Math.round(img.naturalHeight * state.scale));
    }

    function draw() {
        const canvas = state.canvas;
        if (!canvas) return;
        const ctx = canvas.getContext('2d');
        ctx.clearRect(0, 0, canvas.width, canvas.height);
        if (state.image && state.image.naturalWidth) {
            ctx.drawImage(state.image, 0, 0, canvas.width, canvas.height);
        }
        ctx.font = '12px sans-serif';
        for (const zone of state.zones) {
            ctx.lineWidth = zone.isActive ? 3 : 2;
            ctx.strokeStyle = ctx.fillStyle = Colors[zone.color] || '#5A8DEE';
            ctx.strokeRect(zone.x * state.scale, zone.y * state.scale, zone.width * state.scale, zone.height * state.scale);
            if (zone.header) ctx.fillText(zone.header, zone.x * state.scale, zone.y * state.scale - 3);
        }
        for (const comment of state.comments) {
            ctx.fillStyle = '#FDAC41';
            ctx.fillRect(comment.x * state.scale - 5, comment.y * state.scale - 5, 10, 10);
        }
        if (state.drag) {
            ctx.setLineDash([4, 2]);
            ctx.strokeStyle = '#5A8DEE';
            ctx.strokeRect(state.drag.startX * state.scale, state.drag.startY * state.scale, state.drag.w * state.scale, state.drag.h * state.scale);
            ctx.setLineDash([]);
        }
    }

    window.LoadEvents = function (name, helper) {
        state.helper = helper;
        listen(document, 'keydown', e => {
            // Keys typed in a field stay with the field.
            if (e.target.closest && e.target.closest('input, textarea, select')) return;
            if (state.helper) state.helper.invokeMethodAsync('HandleKeyDown', e.keyCode);
        });
        return name;
    };

    window.initializeCanvas = function (helper) {
        state.helper = helper;
        state.canvas = document.getElementById('batchcanvas');
        if (!state.canvas) return 'no canvas';
        listen(state.canvas, 'mousedown', e => {
            const p = imagePoint(e);
            state.drag = { startX: p.x, startY: p.y, w: 0, h: 0 };
        });
        listen(state.canvas, 'mousemove', e => {
            if (!state.drag) return;
            const p = imagePoint(e);
            state.drag.w = p.x - state.drag.startX;
            state.drag.h = p.y - state.drag.startY;
            draw();
        });
        listen(window, 'mouseup', () => {
            const d = state.drag;
            if (!d || !state.helper) return;
            state.drag = null;
            draw();
            const zone = Math.abs(d.w) < 3 && Math.abs(d.h) < 3 ? zoneAt({ x: d.startX, y: d.startY }) : null;
            if (zone) {
                state.helper.invokeMethodAsync('UpdateSelectedZones', [zone.id], [], true);
            } else {
                state.helper.invokeMethodAsync('HandleZoneSelection', d.startX, d.startY, d.w, d.h, MouseHandlingMode.TextSelection);
            }
        });
        listen(state.canvas, 'dblclick', e => {
            const zone = zoneAt(imagePoint(e));
            if (zone && state.helper) state.helper.invokeMethodAsync('ZoneDoubleClick', zone.id);
        });
        listen(window, 'resize', () => { fitCanvas(); draw(); });
        return 'ok';
    };

    window.resetAndReinitializeCanvas = function (helper) {
        window.disposeCanvas();
        return window.initializeCanvas(helper);
    };

    window.waitForCanvasReady = async function (timeout) {
        const until = Date.now() + timeout;
        while (!(state.canvas && state.image) && Date.now() < until) {
            await new Promise(r => setTimeout(r, 50));
        }
        return !!(state.canvas && state.image);
    };

    window.refreshCanvasImage = function (base64, width, height, zoomingMode) {
        state.zoomingMode = zoomingMode;
        if (!base64) {
            state.image = null;
            draw();
            return;
        }
        const img = new Image();
        img.onload = () => { state.image = img; fitCanvas(); draw(); };
        img.src = base64;
    };

    // The zone selection page sends its zones and its page comments; the other pages their zones.
    window.refreshCanvasZones = function (zones, pageComments) {
        state.zones = (zones && zones.zones) || [];
        state.comments = (pageComments && pageComments.zones) || [];
        draw();
    };

    window.refreshCanvasSize = function () {
        fitCanvas();
        draw();
    };

    window.renderCanvas = function () {
        draw();
    };

    window.disposeCanvas = function () {
        for (const [target, type, handler] of state.listeners) {
            target.removeEventListener(type, handler);
        }
        Object.assign(state, { helper: null, canvas: null, image: null, zones: [], comments: [], listeners: [], drag: null });
    };

    function zoomTo(mode, zoom) {
        if (mode !== undefined) state.zoomingMode = mode;
        state.zoom = zoom;
        fitCanvas();
        draw();
    }

    function scrollToZone(zone) {
        if (!zone || !state.canvas) return;
        state.canvas.parentElement.scrollTo({ left: zone.x * state.scale - 40, top: zone.y * state.scale - 40, behavior: 'smooth' });
    }

    window.canvasFunctions = {
        zoomIn: function () { zoomTo(undefined, state.zoom * 1.25); },
        zoomOut: function () { zoomTo(undefined, state.zoom / 1.25); },
        zoomFullPage: function () { zoomTo(ZoomingModes.PageWhole, 1); },
        zoomPageWidth: function () { zoomTo(ZoomingModes.PageWidth, 1); },
        zoomFocus: function () { scrollToZone(state.zones.find(z => z.isActive || z.color === 'green')); },
        zoomPageWidthToZone: function () { zoomTo(ZoomingModes.PageWidth, 1); window.canvasFunctions.zoomFocus(); }
    };

    window.zoomFocusWhenSelectionReady = function () {
        window.canvasFunctions.zoomFocus();
    };

    window.setPageCommentCursor = function (isAdding) {
        if (state.canvas) state.canvas.style.cursor = isAdding ? 'copy' : 'crosshair';
    };

    // The comment bubble is drawn by the page comment dialog itself; the marker stays on the canvas.
    window.setSelectedPageCommentIconVisible = function () { };
    window.positionPageCommentBubble = function () { };

    window.makeElementDraggableByHeader = function (elementId, headerClass) {
        const element = document.getElementById(elementId);
        const header = element && element.querySelector('.' + headerClass);
        if (!header) return;
        header.onmousedown = e => {
            const dx = e.clientX - element.offsetLeft, dy = e.clientY - element.offsetTop;
            document.onmousemove = m => { element.style.left = (m.clientX - dx) + 'px'; element.style.top = (m.clientY - dy) + 'px'; };
            document.onmouseup = () => { document.onmousemove = document.onmouseup = null; };
        };
    };

    window.focusInputFromBlazor = function (selector) {
        const element = document.querySelector(selector);
        if (element) element.focus();
    };

    function scrollIntoView(selector) {
        const element = document.querySelector(selector);
        if (element) element.scrollIntoView({ block: 'nearest' });
    }

    window.scrollToSelectedItem = function () { scrollIntoView('.selected-item'); };
    window.scrollActiveDocIntoView = function () { scrollIntoView('.treeview-doc-active'); };
    window.scrollActiveZoneIntoView = function () { scrollIntoView('.sr-selected'); };
    window.scrollActiveSearchResultIntoView = function () { scrollIntoView('.sr-selected'); };
})();
