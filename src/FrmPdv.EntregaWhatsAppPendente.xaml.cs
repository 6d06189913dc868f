/*
 * Holds one delivery's data in a nested type whose properties can be set only while the object is
 * being created. The fields are a long id, the customer, address and phone text, a fee, the
 * payment text, a total, and the items as a DataTable.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using QRCoder;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Management;
using System.Media;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CompositionTarget = System.Windows.Media.CompositionTarget;
using Imagem = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        private sealed class EntregaWhatsAppPendente
        {
            public long EntregaId { get; init; }
            /// <summary>
            /// The text fields start as empty strings, so a reader gets "" rather than null when
            /// the initializer leaves them unset.
            /// </summary>
            public string Cliente { get; init; } = string.Empty;
            public string Endereco { get; init; } = string.Empty;
            public string Telefone { get; init; } = string.Empty;
            public decimal Taxa { get; init; }
            public string Pagamento { get; init; } = string.Empty;
            public decimal Total { get; init; }
            /// <summary>
            /// Itens starts as a new empty DataTable, so code that loops over its rows needs no
            /// null check unless null is assigned explicitly.
            /// </summary>
            public DataTable Itens { get; init; } = new();
        }
    }
}
