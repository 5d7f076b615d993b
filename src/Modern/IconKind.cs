/*
 * Declares a fixed set of icon identifiers; None comes first, so a default IconKind is None.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern
{
    internal enum IconKind { None, Sim, Users, Card, Clock, Archive, Gear, Bolt, Refresh, ArrowRight, Check, Alert, List, Search, Plus, Moon, Sun, XMark, CheckCircle, Close }
}
