/*
 * Builds the materials and effect prefabs used by the transformation's visuals. Lightning
 * materials are created lazily on first access. Prepare generates the procedural flame, smoke and
 * aura textures and registers the effect prefabs. It must run before Emit, which only reads the
 * prepared prefab fields.
 */
using RoR2;
using UnityEngine;

namespace EvriNia
{
    public static class CML2ChidoriPalette
    {
        static Material black, white;
        public static Material Black
        {
            get
            {
                // Unity's overloaded null test also treats a destroyed material as missing, so it
                // is rebuilt on the next access.
                if (!black)
                {
                    black=SasukeEffects.Glow(new Color(.01f,.01f,.01f));
                    // Setting emission power to zero, and specular strength where the shader has
                    // it, makes this material read as flat black rather than glowing.
                    black.name="CML2 neutral opaque black lightning"; black.SetFloat("_EmPower",0); if(black.HasProperty("_SpecularStrength")) black.SetFloat("_SpecularStrength",0);
                }
                return black;
            }
        }
        public static Material White
        {
            get
            {
                if (!white)
                {
                    white=SasukeEffects.Glow(Color.white);
                    white.name="CML2 neutral white lightning";
                }
                return white;
            }
        }
    }

    public static class CML2Vfx
    {
        public static GameObject fireImpact,chidoriImpact,burningGround,awakening,reversion,melee;
        public static Material flame,smoke,chakra;

        public static void Prepare()
        {
            flame=Cloud(true); smoke=Cloud(false);
            // Builds a 64×64 radial alpha falloff. Squaring the alpha softens the rim: the centre
            // texel gets about 0.96, and texels at radius 1 or beyond get 0.
            chakra=SasukeEffects.Transparent(); var aura=new Texture2D(64,64,TextureFormat.RGBA32,false);
            Color[] pixels=new Color[64*64];
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                // Measure from the middle of a texel. A corner origin has
                // zero distance at pixel (0,0), leaving a visible square.
                Vector2 p=new Vector2((x-31.5f)/31.5f,(y-31.5f)/31.5f);float r=p.magnitude,a=Mathf.Clamp01(1-r);
                pixels[y*64+x]=new Color(1,1,1,a*a);
            }
            aura.SetPixels(pixels); aura.Apply(); chakra.mainTexture=aura; chakra.SetFloat("_Boost",1.4f);
            fireImpact=SasukeStormFire.BuildImpact(true);
            // The number given to Prefab is stored as the effect's kind, and CML2VisualEffect
            // reads it to choose its behaviour.
            chidoriImpact=Prefab("CML2BlackChidoriImpact",4); burningGround=Prefab("CML2BurningGround",5);
            awakening=Prefab("CML2Awakening",0); reversion=Prefab("CML2Reversion",1); melee=Prefab("CML2MeleeImpact",2);
        }

        // One code supports red flame and black chakra.
        static Material Cloud(bool fire)
        {
            Material m=SasukeEffects.Transparent();
            Texture2D t=new Texture2D(128,128,TextureFormat.RGBA32,false);
            Color[] pixels=new Color[128*128];
            for(int y=0;y<128;y++)for(int x=0;x<128;x++)
            {
                // Two Perlin octaves break up a radial mask. At the centre, with cell 0.5, basis
                // is (1−0)·3.3−0.65+0.3=2.95 and clamps to 1. At radius 0.8 it drops to about
                // 0.31. Colour is multiplied by basis, so edges fade in both colour and alpha.
                Vector2 q=new Vector2((x-63.5f)/63.5f,(y-63.5f)/63.5f);
                float cell=Mathf.PerlinNoise(x*.061f,y*.061f)*.6f+Mathf.PerlinNoise(x*.143f+9,y*.143f)*.25f;
                float basis=Mathf.Clamp01((1-q.magnitude)*3.3f-.65f+cell*.6f);
                float lit=fire?Mathf.Lerp(.55f,1,cell):Mathf.Lerp(.45f,.85f,cell);
                pixels[y*128+x]=new Color(lit*basis,lit*basis,lit*basis,basis);
            }
            // Clamp wrapping stops the opposite edge bleeding in when the texture is sampled at
            // its borders.
            t.wrapMode=TextureWrapMode.Clamp;t.SetPixels(pixels);t.Apply();m.mainTexture=t;
            // Fire uses additive blending with a boost of 2.5 so it brightens. Smoke uses ordinary
            // alpha blending with a boost of 1 so it darkens.
            m.SetInt("_DstBlend",fire?(int)UnityEngine.Rendering.BlendMode.One:(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_Boost",fire?2.5f:1);return m;
        }

        static GameObject Prefab(string name,int kind)
        {
            GameObject g=new GameObject(name);
            g.AddComponent<EffectComponent>().applyScale=false;
            g.AddComponent<VFXAttributes>().DoNotPool=true;
            g.AddComponent<CML2VisualEffect>().kind=kind;
            // The template is cloned into a prefab and then destroyed at once, so no stray object
            // stays in the scene. The effect def is registered so EffectManager can spawn the
            // prefab.
            GameObject p=R2API.PrefabAPI.InstantiateClone(g,name+"Prefab",false);UnityEngine.Object.DestroyImmediate(g);
            Modules.Content.CreateAndAddEffectDef(p);return p;
        }

        public static void Emit(Vector3 p,int kind)
        {
            // Kind 1 maps to reversion and kind 0 to awakening. Every other kind falls to melee,
            // so chidoriImpact and burningGround are never spawned through this method.
            GameObject g=kind==1?reversion:(kind==0?awakening:melee);
            EffectManager.SpawnEffect(g,new EffectData { origin=p,scale=1 },true);
        }
    }

}
