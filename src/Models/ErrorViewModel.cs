/*
 * Error page model whose request id is shown only when it is non-empty.
 */
using System;

namespace MassNetzTank.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);
    }
}
