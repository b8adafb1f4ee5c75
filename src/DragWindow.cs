/*
 * Lets a Unity UI element move the native Windows window. On a left press it records the cursor's
 * screen position through Win32. Each later drag event moves the active window by how far the
 * cursor has moved since the previous event, keeping the window's size and stacking order. The
 * isDragging and lastMousePosition fields carry this state from the press callback to the drag
 * callback.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragWindow : MonoBehaviour, IDragHandler, IPointerDownHandler
{
    [DllImport("user32.dll")]
    static extern IntPtr GetActiveWindow();
    
    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    
    [DllImport("user32.dll")]
    static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
    
    private const int WM_NCLBUTTONDOWN = 0xA1;//드래그
    private const int HT_CAPTION = 0x2;

    
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    private const uint SWP_NOSIZE = 0x1;
    private const uint SWP_NOZORDER = 0x4;

    public struct POINT
    {
        public int X;
        public int Y;
    }

    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private bool isDragging = false;
    private Vector2 lastMousePosition;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            isDragging = true;
            // The OS cursor position is in screen pixels. Pointer positions relative to the window
            // would shift as the window itself moves.
            GetCursorPos(out POINT point);
            lastMousePosition = new Vector2(point.X, point.Y);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (isDragging)
        {
            GetCursorPos(out POINT point);
            Vector2 currentMousePosition = new Vector2(point.X, point.Y);
            // For example, a cursor moving from (500,300) to (510,295) gives a delta of (10,-5),
            // so the window's top-left corner moves 10 pixels right and 5 pixels up.
            Vector2 delta = currentMousePosition - lastMousePosition;

            IntPtr hWnd = GetActiveWindow();
            RECT windowRect;
            GetWindowRect(hWnd, out windowRect);

            // SWP_NOSIZE makes Windows ignore the zero width and height, and SWP_NOZORDER makes it
            // ignore the IntPtr.Zero insert-after handle.
            SetWindowPos(hWnd, IntPtr.Zero, windowRect.Left + (int)delta.x, windowRect.Top + (int)delta.y, 0, 0, SWP_NOSIZE | SWP_NOZORDER);

            // Storing the new position keeps each delta incremental, so a movement is never
            // applied twice.
            lastMousePosition = currentMousePosition;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isDragging = false;
    }
}
