// Drag to reorder and drag to resize the dashboard items while the studio is in edit mode.
const roots = new Map();
const slotSelector = '.analytics-dashboard-slot';

export function initialize(rootId, dotNetRef) {
    const root = document.getElementById(rootId), state = roots.get(rootId) ?? {};
    state.ref = dotNetRef;
    state.down ??= event => begin(state, event);
    if (state.root !== root) {
        state.root?.removeEventListener('pointerdown', state.down);
        root?.addEventListener('pointerdown', state.down);
        state.root = root;
    }
    roots.set(rootId, state);
}

export function dispose(rootId) {
    const state = roots.get(rootId);
    if (!state) return;
    state.root?.removeEventListener('pointerdown', state.down);
    end(state, null);
    roots.delete(rootId);
}

const editable = root => root.classList.contains('is-editing') && root.getAttribute('aria-busy') !== 'true' && !root.hasAttribute('inert');

function begin(state, event) {
    const handle = event.target.closest?.('.analytics-dashboard-drag-handle, .analytics-dashboard-resize-handle');
    const slot = handle?.closest(slotSelector);
    if (!slot || event.button !== 0 || state.drag || !editable(state.root)) return;
    event.preventDefault();
    const grid = slot.parentElement, style = getComputedStyle(grid), gap = parseFloat(style.columnGap) || 0;
    const card = slot.querySelector('.analytics-dashboard-card');
    state.drag = {
        slot, grid, card, gap, x: event.clientX, y: event.clientY,
        resize: handle.classList.contains('analytics-dashboard-resize-handle'),
        width: card.getBoundingClientRect().width,
        // One column plus one gap; the first track of the computed template is a column width in px.
        step: (parseFloat(style.gridTemplateColumns) || (grid.clientWidth - 11 * gap) / 12) + gap,
        rtl: style.direction === 'rtl'
    };
    state.move = e => move(state, e);
    state.up = e => end(state, e);
    document.addEventListener('pointermove', state.move);
    document.addEventListener('pointerup', state.up);
    document.addEventListener('pointercancel', state.up);
    slot.classList.add('is-dragging');
}

function move(state, event) {
    const drag = state.drag;
    if (drag.resize) {
        const px = Math.max(drag.width + (event.clientX - drag.x) * (drag.rtl ? -1 : 1), 0);
        drag.columns = Math.min(12, Math.max(2, Math.round((px + drag.gap) / drag.step)));
        drag.card.style.width = `${px}px`;
        return;
    }
    drag.slot.style.translate = `${event.clientX - drag.x}px ${event.clientY - drag.y}px`;
    const target = document.elementsFromPoint(event.clientX, event.clientY)
        .map(element => element.closest(slotSelector))
        .find(slot => slot && slot !== drag.slot && slot.parentElement === drag.grid);
    if (target === drag.target) return;
    drag.target?.classList.remove('is-drop-target');
    target?.classList.add('is-drop-target');
    drag.target = target;
}

// The preview is reverted before .NET is called, so Blazor finds its nodes as it left them.
function end(state, event) {
    const drag = state.drag;
    if (!drag) return;
    state.drag = null;
    document.removeEventListener('pointermove', state.move);
    document.removeEventListener('pointerup', state.up);
    document.removeEventListener('pointercancel', state.up);
    drag.slot.classList.remove('is-dragging');
    drag.slot.style.translate = '';
    drag.card.style.width = '';
    drag.target?.classList.remove('is-drop-target');
    if (event?.type !== 'pointerup') return;
    if (drag.resize) {
        if (drag.columns && drag.columns !== Number(drag.slot.dataset.width)) state.ref.invokeMethodAsync('ResizeItemAsync', drag.slot.dataset.itemId, drag.columns);
    }
    else if (drag.target) {
        const ids = [...drag.grid.querySelectorAll(`:scope > ${slotSelector}`)].map(slot => slot.dataset.itemId);
        ids.splice(ids.indexOf(drag.target.dataset.itemId), 0, ...ids.splice(ids.indexOf(drag.slot.dataset.itemId), 1));
        state.ref.invokeMethodAsync('ReorderItemsAsync', ids);
    }
}
