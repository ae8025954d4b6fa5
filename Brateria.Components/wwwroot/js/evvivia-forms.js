// Form helpers for the Evvivia field wrappers (EvviviaFormsInterop). Each
// function works on the first form control inside the given container.

const CONTROL = "input, select, textarea, [role=combobox], [role=textbox], [contenteditable=true]";

function control(container) {
    if (!container) return null;
    return container.matches && container.matches(CONTROL) ? container : container.querySelector(CONTROL);
}

function set(element, name, value) {
    if (value === null || value === undefined || value === false || value === "") element.removeAttribute(name);
    else element.setAttribute(name, value === true ? "true" : value);
}

export function applyFieldAria(container, describedBy, invalid, required) {
    const el = control(container);
    if (!el) return;
    set(el, "aria-describedby", describedBy);
    set(el, "aria-invalid", invalid);
    set(el, "aria-required", required);
}

export function setIndeterminate(container, value) {
    const el = container && (container.matches("input[type=checkbox]") ? container : container.querySelector("input[type=checkbox]"));
    if (el) el.indeterminate = value === true;
}

export function describeBy(container, id) {
    // The first focusable element inside the host is the one the tooltip describes.
    const el = container && (container.querySelector("button, a[href], input, select, textarea, [tabindex]") || container);
    if (el) set(el, "aria-describedby", id);
}

export function focusControl(container) {
    const el = control(container);
    if (el) el.focus();
}

export function readValidity(container) {
    const el = control(container);
    if (!el) return null;
    return { value: el.value ?? "", badInput: el.validity ? el.validity.badInput === true : false };
}

export function readTimezoneOffset(isoLocal) {
    // The browser's UTC offset in minutes (east positive) at that local moment.
    const date = new Date(isoLocal);
    return isNaN(date.getTime()) ? null : -date.getTimezoneOffset();
}
