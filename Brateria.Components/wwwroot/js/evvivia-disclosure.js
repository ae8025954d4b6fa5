// <details> state for EvviviaDisclosure (EvviviaDisclosureInterop).

export function isOpen(element) {
    return element ? element.open === true : null;
}
