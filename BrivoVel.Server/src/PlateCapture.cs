/*
 * Plain data holder for one plate-reading capture, carrying its time, plate text, confidence,
 * speed, vehicle details, raw XML and three images; it has no behavior of its own.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection.Emit;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Net.Mail;
using Microsoft.Data.SqlClient;
using ImageMagick;
using System.Text.Json;

namespace BrivoVel.Server
{
    internal sealed class PlateCapture
    {
        internal DateTime Time;
        /// <summary>
        /// Reads "unknown" until a plate is assigned.
        /// </summary>
        internal string Plate = "unknown";
        internal decimal Confidence;
        internal int Speed;
        internal string VehicleType = "";
        internal string Color = "";
        internal string Direction = "";
        internal string Xml = "";
        /// <summary>
        /// The image arrays have no initializer, so each is null until set.
        /// </summary>
        internal byte[] PlateImage;
        internal byte[] VehicleImage;
        internal byte[] SceneImage;
    }
}
