/*
 * Relays toast and modal requests to whatever handlers subscribe to its two events; with no
 * subscriber, each call does nothing.
 */
using System;

namespace EZLink.Services
{
    public class UINotificationService
    {
        public event Action<string, string, string>? OnShowToast;
        public event Action<string, string, Action?>? OnShowModal;
        public void ShowTodo(string? message = null) => OnShowToast?.Invoke("TODO", message ?? "该功能正在开发中，敬请期待！", "info");
        public void ShowToast(string title, string message, string type = "info") => OnShowToast?.Invoke(title, message, type);
        public void ShowModal(string title, string message, Action? onClose = null) => OnShowModal?.Invoke(title, message, onClose);
    }
}
