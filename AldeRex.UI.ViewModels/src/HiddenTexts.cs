// Placeholder for a hidden text table whose data is not part of these sources: each accessor returns its own name.
namespace AldeRex.UI.ViewModels;

internal static class ia
{
    internal static class lk
    {
        public static string BU() => nameof(BU);
        public static string Bp() => nameof(Bp);
        public static string C() => nameof(C);
        public static string CG() => nameof(CG);
        public static string CH() => nameof(CH);
        public static string CJ() => nameof(CJ);
        public static string CK() => nameof(CK);
        public static string CO() => nameof(CO);
        public static string CP() => nameof(CP);
        public static string Cg() => nameof(Cg);
        public static string Ch() => nameof(Ch);
        public static string Ci() => nameof(Ci);
        public static string Cj() => nameof(Cj);
        public static string Ck() => nameof(Ck);
        public static string Cn() => nameof(Cn);
        public static string Co() => nameof(Co);
        public static string Cp() => nameof(Cp);
        public static string DO() => nameof(DO);
        public static string Dk() => nameof(Dk);
        public static string EQ() => nameof(EQ);
        public static string Fk() => nameof(Fk);
        public static string Fl() => nameof(Fl);
        public static string GA() => nameof(GA);
        public static string GB() => nameof(GB);
        public static string GC() => nameof(GC);
        public static string GD() => nameof(GD);
        public static string GE() => nameof(GE);
        public static string GF() => nameof(GF);
        public static string GG() => nameof(GG);
        public static string GH() => nameof(GH);
        public static string GI() => nameof(GI);
        public static string GJ() => nameof(GJ);
        public static string GK() => nameof(GK);
        public static string GL() => nameof(GL);
        public static string GM() => nameof(GM);
        public static string GN() => nameof(GN);
        public static string GO() => nameof(GO);
        public static string GP() => nameof(GP);
        public static string GQ() => nameof(GQ);
        public static string GR() => nameof(GR);
        public static string GS() => nameof(GS);
        public static string GT() => nameof(GT);
        public static string GU() => nameof(GU);
        public static string GV() => nameof(GV);
        public static string GW() => nameof(GW);
        public static string GY() => nameof(GY);
        public static string GZ() => nameof(GZ);
        public static string Ga() => nameof(Ga);
        public static string Gb() => nameof(Gb);
        public static string Gc() => nameof(Gc);
        public static string Gd() => nameof(Gd);
        public static string Ge() => nameof(Ge);
        public static string Gf() => nameof(Gf);
        public static string Gg() => nameof(Gg);
        public static string Gh() => nameof(Gh);
        public static string Gi() => nameof(Gi);
        public static string Gj() => nameof(Gj);
        public static string Gk() => nameof(Gk);
        public static string Gl() => nameof(Gl);
        public static string Gm() => nameof(Gm);
        public static string Gn() => nameof(Gn);
        public static string Go() => nameof(Go);
        public static string Gp() => nameof(Gp);
        public static string Gq() => nameof(Gq);
        public static string Gr() => nameof(Gr);
        public static string Gs() => nameof(Gs);
        public static string Gt() => nameof(Gt);
        public static string Gu() => nameof(Gu);
        public static string Gv() => nameof(Gv);
        public static string Gx() => nameof(Gx);
        public static string Gy() => nameof(Gy);
        public static string Gz() => nameof(Gz);
        public static string He() => nameof(He);
        public static string IA() => nameof(IA);
        public static string IB() => nameof(IB);
        public static string IC() => nameof(IC);
        public static string IS() => nameof(IS);
        public static string Ia() => nameof(Ia);
        public static string Ib() => nameof(Ib);
        public static string Ir() => nameof(Ir);
        public static string a() => nameof(a);
        public static string aO() => nameof(aO);
        public static string aY() => nameof(aY);
        public static string ax() => nameof(ax);
        public static string bH() => nameof(bH);
        public static string bI() => nameof(bI);
        public static string bM() => nameof(bM);
        public static string be() => nameof(be);
        public static string bn() => nameof(bn);
        public static string cQ() => nameof(cQ);
        public static string cR() => nameof(cR);
        public static string dT() => nameof(dT);
        public static string eu() => nameof(eu);
        public static string fU() => nameof(fU);
        public static string fV() => nameof(fV);
        public static string fW() => nameof(fW);
        public static string fX() => nameof(fX);
        public static string fY() => nameof(fY);
        public static string fZ() => nameof(fZ);
        public static string fv() => nameof(fv);
        public static string fw() => nameof(fw);
        public static string fx() => nameof(fx);
        public static string fy() => nameof(fy);
        public static string fz() => nameof(fz);
        public static string gA() => nameof(gA);
        public static string gB() => nameof(gB);
        public static string gC() => nameof(gC);
        public static string ga() => nameof(ga);
        public static string gb() => nameof(gb);
        public static string hZ() => nameof(hZ);
        public static string hy() => nameof(hy);
        public static string hz() => nameof(hz);
    }
}

internal static class UiStrings
{
    public static string Cj() => nameof(Cj);
    public static string Cm() => nameof(Cm);
    public static string DD() => nameof(DD);
    public static string Dh() => nameof(Dh);
    public static string ES() => nameof(ES);
    public static string ET() => nameof(ET);
    public static string EU() => nameof(EU);
    public static string EV() => nameof(EV);
    public static string EW() => nameof(EW);
    public static string EX() => nameof(EX);
    public static string EY() => nameof(EY);
    public static string EZ() => nameof(EZ);
    public static string Ep() => nameof(Ep);
    public static string Er() => nameof(Er);
    public static string Es() => nameof(Es);
    public static string Et() => nameof(Et);
    public static string Eu() => nameof(Eu);
    public static string Ev() => nameof(Ev);
    public static string Ew() => nameof(Ew);
    public static string Ex() => nameof(Ex);
    public static string Ey() => nameof(Ey);
    public static string Ez() => nameof(Ez);
    public static string IM() => nameof(IM);
    public static string Il() => nameof(Il);
    public static string a() => nameof(a);
    public static string aY() => nameof(aY);
    public static string ak() => nameof(ak);
    public static string bS() => nameof(bS);
    public static string c() => nameof(c);
    public static string dG() => nameof(dG);
    public static string eA() => nameof(eA);
    public static string eB() => nameof(eB);
    public static string eC() => nameof(eC);
    public static string eD() => nameof(eD);
    public static string eE() => nameof(eE);
    public static string eF() => nameof(eF);
    public static string eG() => nameof(eG);
    public static string eH() => nameof(eH);
    public static string eI() => nameof(eI);
    public static string eJ() => nameof(eJ);
    public static string eK() => nameof(eK);
    public static string eL() => nameof(eL);
    public static string eM() => nameof(eM);
    public static string eN() => nameof(eN);
    public static string eO() => nameof(eO);
    public static string eP() => nameof(eP);
    public static string eQ() => nameof(eQ);
    public static string eR() => nameof(eR);
    public static string eS() => nameof(eS);
    public static string eT() => nameof(eT);
    public static string ea() => nameof(ea);
    public static string eb() => nameof(eb);
    public static string ec() => nameof(ec);
    public static string ed() => nameof(ed);
    public static string ee() => nameof(ee);
    public static string ef() => nameof(ef);
    public static string eg() => nameof(eg);
    public static string eh() => nameof(eh);
    public static string ei() => nameof(ei);
    public static string ej() => nameof(ej);
    public static string ek() => nameof(ek);
    public static string el() => nameof(el);
    public static string em() => nameof(em);
    public static string en() => nameof(en);
    public static string eo() => nameof(eo);
    public static string ep() => nameof(ep);
    public static string eq() => nameof(eq);
    public static string er() => nameof(er);
    public static string es() => nameof(es);
}

internal static class Crypto
{
    internal static class E
    {
        /// <summary>An indexed accessor: returns its index as text.</summary>
        public static string Get(int index) => index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

internal static class _Imports
{
    public static string GetString() => nameof(GetString);
    public static string GetString_10() => nameof(GetString_10);
}
