// Closes an open value list when the pointer or focus moves outside the filter input.
const watchers = new Map();

export function watch(element, dotNetRef) {
    if (!element) return;
    unwatch(element);
    const handler = event => {
        if (!element.contains(event.target)) dotNetRef.invokeMethodAsync('CloseFromOutsideAsync');
    };
    document.addEventListener('pointerdown', handler, true);
    document.addEventListener('focusin', handler, true);
    watchers.set(element, handler);
}

// A null or removed element also drops the watchers of elements no longer in the page.
export function unwatch(element) {
    for (const [watched, handler] of watchers) {
        if (watched !== element && watched.isConnected) continue;
        document.removeEventListener('pointerdown', handler, true);
        document.removeEventListener('focusin', handler, true);
        watchers.delete(watched);
    }
}
