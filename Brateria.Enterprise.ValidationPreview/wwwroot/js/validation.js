// The canvas and focus functions the validation page calls through JS interop
// (ValidationBatch.razor.cs, JsInteropValidation, ImageToolbarV). The page image is drawn on
// the canvas #validationcanvas with the zones of the selected field on top; a rectangle drawn
// with the mouse goes back to .NET as HandleZoneSelection in image pixels.
(function () {
    const MouseHandlingMode = { TextSelection: 5 };
    const ZoomingModes = { PageWhole: 3, PageWidth: 4 };
    const state = { helper: null, canvas: null, image: null, zones: null, zoomingMode: ZoomingModes.PageWhole, scale: 1, zoom: 1, drag: null, listeners: [] };

    function listen(target, type, handler) {
        target.addEventListener(type, handler);
        state.listeners.push([target, type, handler]);
    }

    function imagePoint(e) {
        const rect = state.canvas.getBoundingClientRect();
        return { x: (e.clientX - rect.left) / state.scale, y: (e.clientY - rect.top) / state.scale };
    }

    function fitCanvas() {
        const canvas = state.canvas;
        if (!canvas) return;
        const container = canvas.parentElement;
        const img = state.image;
        if (!img || !img.naturalWidth) {
            canvas.width = container.clientWidth;
            canvas.height = container.clientHeight;
            state.scale = 1;
            return;
        }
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
        const zones = state.zones && state.zones.zones ? state.zones.zones : [];
        for (const zone of zones) {
            ctx.lineWidth = zone.isSelected ? 2 : 1;
            ctx.strokeStyle = zone.color || (zone.isSelected ? '#5A8DEE' : '#FDAC41');
            ctx.strokeRect(zone.x * state.scale, zone.y * state.scale, zone.width * state.scale, zone.height * state.scale);
            if (zone.header) {
                ctx.fillStyle = ctx.strokeStyle;
                ctx.font = '12px sans-serif';
                ctx.fillText(zone.header, zone.x * state.scale, zone.y * state.scale - 3);
            }
        }
        if (state.drag) {
            ctx.setLineDash([4, 2]);
            ctx.strokeStyle = '#5A8DEE';
            ctx.strokeRect(state.drag.x * state.scale, state.drag.y * state.scale, state.drag.w * state.scale, state.drag.h * state.scale);
            ctx.setLineDash([]);
        }
    }

    window.LoadEvents = function (name, helper) {
        state.helper = helper;
        listen(document, 'keydown', e => {
            // Escape closes the lookup dialog; Alt+D, Alt+B and Alt+T open the document fields,
            // batch fields and page text dialogs.
            if (e.keyCode === 27 || (e.altKey && (e.keyCode === 68 || e.keyCode === 66 || e.keyCode === 84))) {
                helper.invokeMethodAsync('HandleKeyDown', e.keyCode);
            }
        });
        return name;
    };

    window.initializeCanvas = function (helper) {
        state.helper = helper;
        state.canvas = document.getElementById('validationcanvas');
        if (!state.canvas) return 'no canvas';
        listen(state.canvas, 'mousedown', e => {
            const p = imagePoint(e);
            state.drag = { x: p.x, y: p.y, w: 0, h: 0, startX: p.x, startY: p.y };
        });
        listen(state.canvas, 'mousemove', e => {
            if (!state.drag) return;
            const p = imagePoint(e);
            state.drag.w = p.x - state.drag.startX;
            state.drag.h = p.y - state.drag.startY;
            draw();
        });
        listen(window, 'mouseup', () => {
            if (!state.drag) return;
            const d = state.drag;
            state.drag = null;
            draw();
            state.helper.invokeMethodAsync('HandleZoneSelection', d.startX, d.startY, d.w, d.h, MouseHandlingMode.TextSelection);
        });
        listen(window, 'resize', () => { fitCanvas(); draw(); });
        fitCanvas();
        draw();
        return 'ok';
    };

    window.refreshCanvasImage = function (base64, width, height, zoomingMode) {
        state.zoomingMode = zoomingMode;
        if (!base64) {
            state.image = null;
            fitCanvas();
            draw();
            return;
        }
        const img = new Image();
        img.onload = () => { state.image = img; fitCanvas(); draw(); };
        img.src = base64;
    };

    window.refreshCanvasZones = function (zones) {
        state.zones = zones;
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
        state.listeners = [];
        state.helper = null;
        state.canvas = null;
        state.image = null;
        state.zones = null;
    };

    function zoomTo(mode, zoom) {
        if (mode !== undefined) state.zoomingMode = mode;
        state.zoom = zoom;
        fitCanvas();
        draw();
    }

    window.canvasFunctions = {
        // The toolbar's zoom buttons: a step in or out from the fitted size, or back to the whole
        // page or the page width.
        zoomIn: function () { zoomTo(undefined, state.zoom * 1.25); },
        zoomOut: function () { zoomTo(undefined, state.zoom / 1.25); },
        zoomFullPage: function () { zoomTo(ZoomingModes.PageWhole, 1); },
        zoomPageWidth: function () { zoomTo(ZoomingModes.PageWidth, 1); },
        // Scrolls the selected zone of the field into view.
        zoomFocus: function () {
            const zones = state.zones && state.zones.zones ? state.zones.zones : [];
            const selected = zones.find(z => z.isSelected);
            if (!selected || !state.canvas) return;
            const container = state.canvas.parentElement;
            container.scrollTo({ left: selected.x * state.scale - 40, top: selected.y * state.scale - 40, behavior: 'smooth' });
        }
    };

    window.focusInputFromBlazor = function (selector) {
        const element = document.querySelector(selector);
        if (element) element.focus();
    };

    window.scrollToSelectedItem = function () {
        const element = document.querySelector('.selected-item');
        if (element) element.scrollIntoView({ block: 'nearest' });
    };
})();
